/*
 * Known log-sending applications, numbered from zero in declaration order; ApplicationExtensions
 * maps each to its text identifier.
 */
namespace Link.S3LoggerModule.Model.Enums {
    public enum Application {
        TORRATRA,
        LPR_CITY,
        FENDATOR_ACCESS,
        SWCP,
        SANDBOX,
        FENDATOR_INFIRAY_GATEWAY,
        FENDATOR_PROVIEW,
        FENDATOR_URBAN_COUNT,
        FENDATOR_COUNT,
        SDM,
    }
}
