/*
 * Turns each Application value into a fixed lowercase identifier through a static lookup table,
 * with a fallback text for any value without an entry.
 */
using System.Collections.Generic;
using Link.S3LoggerModule.Model.Enums;

namespace Link.S3LoggerModule.Model.Extensions {
    public static class ApplicationExtensions {
        private static readonly Dictionary<Application, string> ApplicationStrings = new Dictionary<Application, string> {
            {Application.TORRATRA, "torratra"},
            {Application.LPR_CITY, "lpr-city"},
            {Application.FENDATOR_ACCESS, "fendator-access"},
            {Application.SWCP, "swcp-plugin"},
            {Application.SANDBOX, "sandbox"},
            {Application.FENDATOR_INFIRAY_GATEWAY, "fendator-infirray-gateway"},
            {Application.FENDATOR_PROVIEW, "fendator-proview"},
            {Application.FENDATOR_URBAN_COUNT, "fendator-urban-count"},
            {Application.FENDATOR_COUNT, "fendator-count"},
            {Application.SDM, "sdm"},
        };

        public static string GetString(this Application application) {
            // TryGetValue avoids a KeyNotFoundException, so a value with no table entry, such as
            // (Application)42 cast from an integer, yields "unknown-application".
            return !ApplicationStrings.TryGetValue(application, out string result) ? "unknown-application" : result;
        }
    }
}
