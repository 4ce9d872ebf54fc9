/*
 * Turns an agency code string into readable text such as "Alabama General/Combined", "Alabama
 * Blind" or a not-found message. GetAgencyDescriptionFromCode asks agencyCodeList for a fresh list
 * of agency records on each call and searches it with up to four predicates in a fixed sequence,
 * stopping at the first that matches. No state is kept between calls, and callers such as
 * Sql.RetrieveSummaryTitle only need the returned string.
 */
using System;
using System.Collections.Generic;

namespace RSA911EditCheckerLib
{
    /// <summary>
    /// Lookup table mapping an agency name to its two three-digit codes, one for the
    /// general/combined agency and one for the blind agency.
    /// </summary>
    class Agency
    {
        /// <summary>
        /// The constructor is private, so the only instances are the ones agencyCodeList creates.
        /// </summary>
        private Agency(string agencyName, string abbreviation, string generalCombinedCode, string blindCode) 
        {
            AgencyName = agencyName;
            Abbreviation = abbreviation;
            GeneralCombinedCode = generalCombinedCode;
            BlindCode = blindCode;
        }
        
        /// <summary>
        /// These properties are private, so only this class's own methods read them.
        /// </summary>
        private string AgencyName { get; set; }
        private string Abbreviation { get; set; }
        private string GeneralCombinedCode { get; set; }
        private string BlindCode { get; set; }

        /// <summary>
        /// Tries an exact string match first, then a numeric match, so "1" and "001" both resolve
        /// to Alabama General/Combined. General/combined codes are checked before blind codes.
        /// </summary>
        public static string GetAgencyDescriptionFromCode(string agencyCode)
        {
            if (string.IsNullOrEmpty(agencyCode))
            {
                // Both null and empty codes give this same text.
                return "Agency Code: null";
            }

            // Each branch below overwrites this, so the null starting value is never returned.
            string agencyDescription = null;
            // A code that is not a whole number has no numeric match and is reported as not found.
            bool isNumeric = int.TryParse(agencyCode, out int numericCode);
            // One list serves all four searches in this call.
            var agencies = agencyCodeList();
            // Exact string comparison: "001" matches here, but "1" does not and falls through to
            // the numeric check.
            if (agencies.Find(a => a.GeneralCombinedCode == agencyCode) != null)
            {
                agencyDescription = agencies.Find(a => a.GeneralCombinedCode == agencyCode).AgencyName + " General/Combined";
            }
            else if (isNumeric && agencies.Find(a => Convert.ToInt32(a.GeneralCombinedCode) == numericCode) != null)
            {
                // Each stored code is a three-digit string, so Convert.ToInt32 succeeds on every
                // entry. Worked case: "1" parses to 1, and Convert.ToInt32("001") is 1, so the
                // result is "Alabama General/Combined".
                agencyDescription = agencies.Find(a => Convert.ToInt32(a.GeneralCombinedCode) == numericCode).AgencyName + " General/Combined";
            }
            else if (agencies.Find(a => a.BlindCode == agencyCode) != null)
            {
                // Reached only when no general code matched, so "057" gives "Alabama Blind".
                agencyDescription = agencies.Find(a => a.BlindCode == agencyCode).AgencyName + " Blind";
            }
            else if (isNumeric && agencies.Find(a => Convert.ToInt32(a.BlindCode) == numericCode) != null)
            {
                // Numeric blind case: "57" parses to 57, which is above every general code (1 to
                // 56), so it falls through to here and gives "Alabama Blind". Inputs such as "0",
                // "113" or "-1" match nothing and go to the not-found text.
                agencyDescription = agencies.Find(a => Convert.ToInt32(a.BlindCode) == numericCode).AgencyName + " Blind";
            }
            else
            {
                // The caller's input is quoted unchanged, including any spaces or leading zeros.
                agencyDescription = "Agency Code: '" + agencyCode + "' not found";
            }
            return agencyDescription;
        }

        /// <summary>
        /// The list is built fresh on every call. General codes 001-056 and blind codes 057-112
        /// follow the same alphabetical order, so each blind code is its general code plus 56.
        /// </summary>
        private static List<Agency> agencyCodeList()
        {
            // Across both columns the numbers run 1 to 112 with no repeats, so at most one entry
            // can match a given code, and no code can match both a general and a blind entry.
            return new List<Agency>
            {
                new Agency("Alabama", "AL", "001", "057"),
                new Agency("Alaska", "AK", "002", "058"),
                new Agency("American Samoa", "AM", "003", "059"),
                new Agency("Arizona", "AZ", "004", "060"),
                new Agency("Arkansas", "AR", "005", "061"),
                new Agency("California", "CA", "006", "062"),
                new Agency("Colorado", "CO", "007", "063"),
                new Agency("Connecticut", "CT", "008", "064"),
                new Agency("Delaware", "DE", "009", "065"),
                new Agency("District of Columbia", "DC", "010", "066"),
                new Agency("Florida", "FL", "011", "067"),
                new Agency("Georgia", "GA", "012", "068"),
                new Agency("Guam", "GU", "013", "069"),
                new Agency("Hawaii", "HI", "014", "070"),
                new Agency("Idaho", "ID", "015", "071"),
                new Agency("Illinois", "IL", "016", "072"),
                new Agency("Indiana", "IN", "017", "073"),
                new Agency("Iowa", "IA", "018", "074"),
                new Agency("Kansas", "KS", "019", "075"),
                new Agency("Kentucky", "KY", "020", "076"),
                new Agency("Louisiana", "LA", "021", "077"),
                new Agency("Maine", "ME", "022", "078"),
                new Agency("Maryland", "MD", "023", "079"),
                new Agency("Massachusetts", "MA", "024", "080"),
                new Agency("Michigan", "MI", "025", "081"),
                new Agency("Minnesota", "MN", "026", "082"),
                new Agency("Mississippi", "MS", "027", "083"),
                new Agency("Missouri", "MO", "028", "084"),
                new Agency("Montana", "MT", "029", "085"),
                new Agency("Nebraska", "NE", "030", "086"),
                new Agency("Nevada", "NV", "031", "087"),
                new Agency("New Hampshire", "NH", "032", "088"),
                new Agency("New Jersey", "NJ", "033", "089"),
                new Agency("New Mexico", "NM", "034", "090"),
                new Agency("New York", "NY", "035", "091"),
                new Agency("North Carolina", "NC", "036", "092"),
                new Agency("North Dakota", "ND", "037", "093"),
                new Agency("Northern Marianas", "MP", "038", "094"),
                new Agency("Ohio", "OH", "039", "095"),
                new Agency("Oklahoma", "OK", "040", "096"),
                new Agency("Oregon", "OR", "041", "097"),
                new Agency("Pennsylvania", "PA", "042", "098"),
                new Agency("Puerto Rico", "PR", "043", "099"),
                new Agency("Rhode Island", "RI", "044", "100"),
                new Agency("South Carolina", "SC", "045", "101"),
                new Agency("South Dakota", "SD", "046", "102"),
                new Agency("Tennessee", "TN", "047", "103"),
                new Agency("Texas", "TX", "048", "104"),
                new Agency("Utah", "UT", "049", "105"),
                new Agency("Vermont", "VT", "050", "106"),
                new Agency("Virginia", "VA", "051", "107"),
                new Agency("Virgin Islands", "VI", "052", "108"),
                new Agency("Washington", "WA", "053", "109"),
                new Agency("West Virginia", "WV", "054", "110"),
                new Agency("Wisconsin", "WI", "055", "111"),
                new Agency("Wyoming", "WY", "056", "112"),
            };
        }

    }
}
