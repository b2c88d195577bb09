/*
 * Records the sending application; left unset, App is TORRATRA, the zero value.
 */
using Link.S3LoggerModule.Model.Enums;

namespace Link.S3LoggerModule.Model.Configuration {
    public sealed class S3LoggerOptions {
        public Application App { get; set; }
    }
}
