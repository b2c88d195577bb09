/*
 * Defines schedules as Period subclasses. Each has a DueTime (the wait until the next occurrence,
 * measured when the property is read), a Periodicity (the interval after that) and a localized
 * description from the resources. Weekly and Daily compute DueTime from the local clock on every
 * read, while Hourly and Minutely return their interval for both properties. Always and Never
 * return minus one millisecond for both, the same value as Timeout.InfiniteTimeSpan.
 */
using System;
using System.Globalization;

namespace TorraTra.ViewModel.Periods
{
    public class Always : Period
    {
        public override TimeSpan DueTime => new(0, 0, 0, 0, -1);
        public override TimeSpan Periodicity => new(0, 0, 0, 0, -1);
        public Always() : base(PeriodType.Always)
        { }

        public override string ToString() => Properties.Resources.PeriodCfgAlways;
    }

    /// <summary>
    /// Identical to Always except for its Type and its text.
    /// </summary>
    public class Never : Period
    {
        public override TimeSpan DueTime => new(0, 0, 0, 0, -1);
        public override TimeSpan Periodicity => new(0, 0, 0, 0, -1);
        public Never() : base(PeriodType.Never)
        { }

        public override string ToString()  => Properties.Resources.PeriodCfgNever;
    }

    public class Weekly : Period
    {
        private DayOfWeek dayOfWeek;
        private int hour;
        private int minutes;
        
        /// <summary>
        /// The result lies in the range from zero to just under seven days. On a Friday at 10:00
        /// with a Monday 09:00 target, difference is 1 − 5 = −4 and (−4 + 7) % 7 = 3, so the due
        /// date is Monday 09:00, 2 days 23 hours away. On a Monday at 15:00 the same target gives
        /// −6 hours, so a week is added, for 6 days 18 hours.
        /// </summary>
        public override TimeSpan DueTime
        {
            get
            {

                DateTime now = DateTime.Now;
                int difference = (int)dayOfWeek - (int)now.DayOfWeek;

                // this is necessary because if the "dayOfWeek" variable is behind 
                // the "now" variable, the difference is negative
                int daysUntilDueDay = (difference + 7) % 7;
                    

                // hour and minutes must be valid clock values, or this constructor throws
                // ArgumentOutOfRangeException; seconds are zeroed.
                DateTime dueDate = new(now.Year, now.Month, now.Day, this.hour, this.minutes, 0);
                dueDate = dueDate.AddDays(daysUntilDueDay);
                TimeSpan result = dueDate - now;
                if (result.Ticks < 0) // in the past
                    result = dueDate.AddDays(7) - now;
                return result;
            }
        }

        public override TimeSpan Periodicity => TimeSpan.FromDays(7);

        public Weekly(DayOfWeek dayOfWeek, int hour, int minutes)
            : base(PeriodType.Weekly)
        {
            this.dayOfWeek = dayOfWeek;
            this.hour = hour;
            this.minutes = minutes;
        }

        public override string ToString() => $"{Properties.Resources.PeriodCfgEveryDays} {DateTimeFormatInfo.CurrentInfo.GetDayName(dayOfWeek)} {Properties.Resources.PeriodCfgAt} {hour:D2}:{minutes:D2} {Properties.Resources.PeriodCfgHours}";
    }

    public class Daily : Period
    {
        private readonly int hour;
        private readonly int minutes;

        /// <summary>
        /// nowTime drops milliseconds, so a target equal to the current second yields zero rather
        /// than a full day. At 22:30:00 with a 06:15 target, the target is earlier, so the result
        /// is 06:15 + (24:00 − 22:30) = 7 h 45 min.
        /// </summary>
        public override TimeSpan DueTime
        {
            get
            {
                TimeSpan result = new();
                DateTime now = DateTime.Now;
                TimeSpan nowTime = new(now.Hour, now.Minute, now.Second);
                TimeSpan dueTime = new(hour, minutes, 0);

                if (dueTime.CompareTo(nowTime) >= 0)
                    result = dueTime.Subtract(nowTime);
                else
                    result = dueTime.Add(TimeSpan.FromDays(1).Subtract(nowTime));
                
                return result;
            }
        }

        public override TimeSpan Periodicity => TimeSpan.FromDays(1);

        public Daily(int hour, int minutes)
            : base(PeriodType.Daily)
        {
            this.hour = hour;
            this.minutes = minutes;
        }

        public override string ToString() => $"{Properties.Resources.PeriodCfgEveryday} {Properties.Resources.PeriodCfgAt} {hour:D2}:{minutes:D2} {Properties.Resources.PeriodCfgHours}";
    }

    public class Hourly : Period
    {
        private int hours;
        
        /// <summary>
        /// The first occurrence is one whole interval away rather than immediate: hours = 3 gives 3
        /// h for both properties.
        /// </summary>
        public override TimeSpan DueTime => TimeSpan.FromHours(hours);

        public override TimeSpan Periodicity => TimeSpan.FromHours(hours);

        public Hourly(int hours)
            : base(PeriodType.Hourly)
        {
            this.hours = hours;
        }

        public override string ToString()
        {
            // Only exactly one uses the singular text without a number; every other value, zero
            // included, prints the number.
            if (hours == 1)
                return $"{Properties.Resources.PeriodCfgEveryHours} {Properties.Resources.PeriodCfgHour}";
            else
                return $"{Properties.Resources.PeriodCfgEveryHours} {hours} {Properties.Resources.PeriodCfgHours}";
        }
    }

    public class Minutely : Period
    {
        private int minutes;
        
        /// <summary>
        /// Same scheme as Hourly, in minutes: minutes = 15 gives 15 min for both.
        /// </summary>
        public override TimeSpan DueTime => TimeSpan.FromMinutes(minutes);

        public override TimeSpan Periodicity => TimeSpan.FromMinutes(minutes);

        public Minutely(int minutes)
            : base(PeriodType.Minutely)
        {
            this.minutes = minutes;
        }

        public override string ToString()
        {
            if (minutes == 1)
                return $"{Properties.Resources.PeriodCfgEveryMinutes} {Properties.Resources.PeriodCfgMinute}";
            else
                return $"{Properties.Resources.PeriodCfgEveryMinutes} {minutes} {Properties.Resources.PeriodCfgMinutes}";
        }
    }

    /// <summary>
    /// Each subclass passes its own PeriodType to this constructor, so Type names the concrete kind
    /// unless it is reassigned through its public setter.
    /// </summary>
    public abstract class Period
    {
        public PeriodType Type { get; set; }
        public abstract TimeSpan DueTime { get; }
        public abstract TimeSpan Periodicity { get; }
        public Period(PeriodType type) => Type = type;
    }
}
