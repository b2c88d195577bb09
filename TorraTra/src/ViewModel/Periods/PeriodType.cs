/*
 * Six period choices; declaration order gives them the values 0 through 5.
 */
namespace TorraTra.ViewModel.Periods
{
    public enum PeriodType
    {
        Never,
        Always,
        Minutely,
        Hourly,
        Daily,
        Weekly
    }
}
