/*
 * Holds one schedule setting in a private struct that is both the serialized state and the backing
 * store for every public property. BeginEdit copies that struct into a backup. CancelEdit writes
 * the backup back through the property setters so bound views get change notices, and EndEdit just
 * drops the backup. The Period getter builds a schedule object from whichever fields match the
 * current type. ValidateData checks the same hour and minute ranges as the error indexer, but for
 * the whole setting at once instead of field by field.
 */
using TorraTra.ViewModel.Periods;
using System;
using System.ComponentModel;

namespace TorraTra.ViewModel
{
    /// <summary>
    /// protobuf-net writes only ID and periodSettings; backupSettings and isInEditMode carry no
    /// ProtoMember, so an edit in progress is never part of the saved data.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class PeriodViewModel : IEditableObject, IDataErrorInfo, INotifyPropertyChanged
    {
        /// <summary>
        /// Being a struct, assigning it copies all eight fields, which is what lets backupSettings
        /// = periodSettings act as a snapshot rather than a second reference to the same data.
        /// </summary>
        [ProtoBuf.ProtoContract]
        private struct PeriodSettings
        {
            /// <summary>
            /// IsRequired makes protobuf-net write the type even when it holds the enum's default
            /// value.
            /// </summary>
            [ProtoBuf.ProtoMember(1, IsRequired = true)]
            internal PeriodType type;
            [ProtoBuf.ProtoMember(2)]
            internal int minutely_minutes;
            [ProtoBuf.ProtoMember(3)]
            internal int hourly_hours;
            [ProtoBuf.ProtoMember(4)]
            internal int daily_hour;
            [ProtoBuf.ProtoMember(5)]
            internal int daily_minutes;
            [ProtoBuf.ProtoMember(6)]
            internal DayOfWeek weekly_dayOfWeek;
            [ProtoBuf.ProtoMember(7)]
            internal int weekly_hour;
            [ProtoBuf.ProtoMember(8)]
            internal int weekly_minutes;
        };

        [ProtoBuf.ProtoMember(1)]
        public int ID { get; private set; }


        [ProtoBuf.ProtoMember(2)]
        private PeriodSettings periodSettings;

        private PeriodSettings backupSettings;
        private bool isInEditMode;

        /// <summary>
        /// For example, ID 3 gives "P3 - " followed by the text of the Period built from the
        /// current settings.
        /// </summary>
        public string Description
        {
            get => $"P{ID} - {Period.ToString()}";
        }

        #region IEditableObject implementation

        public void BeginEdit()
        {
            // Only the first call takes a snapshot; repeated BeginEdit calls before EndEdit or
            // CancelEdit keep the original values as the restore point.
            if (!isInEditMode)
            {
                backupSettings = periodSettings;
                isInEditMode = true;
            }
        }

        public void CancelEdit()
        {
            if (isInEditMode)
            {
                // Restoring through the setters rather than assigning the struct raises
                // PropertyChanged for each field that actually differs, so bound controls refresh;
                // fields that match the backup stay silent because of each setter's equality
                // check.
                PeriodType = backupSettings.type;
                Minutely_minutes = backupSettings.minutely_minutes;
                Hourly_hours = backupSettings.hourly_hours;
                Daily_hour = backupSettings.daily_hour;
                Daily_minutes = backupSettings.daily_minutes;
                Weekly_dayOfWeek = backupSettings.weekly_dayOfWeek;
                Weekly_hour = backupSettings.weekly_hour;
                Weekly_minutes = backupSettings.weekly_minutes;
                backupSettings = new PeriodSettings();
                isInEditMode = false;
            }
        }

        public void EndEdit()
        {
            if (isInEditMode)
            {
                // The edited values stay as they are; committing only discards the snapshot and
                // leaves edit mode.
                backupSettings = new PeriodSettings();
                isInEditMode = false;
            }
        }

        #endregion

        #region INotifyPropertyChanged implementation

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion


        #region "Publish" related properties
        public PeriodType PeriodType
        {
            get => periodSettings.type;
            // None of the setters check ranges, so values such as hour 25 are stored as given and
            // only reported later by the error indexer or ValidateData.
            set
            {
                if (value != periodSettings.type)
                {
                    periodSettings.type = value;
                    OnPropertyChanged(nameof(PeriodType));
                }
            }
        }

        public int Minutely_minutes
        {
            get => periodSettings.minutely_minutes;
            set
            {
                if (value != periodSettings.minutely_minutes)
                {
                    periodSettings.minutely_minutes = value;
                    OnPropertyChanged(nameof(Minutely_minutes));
                }
            }
        }

        public int Hourly_hours
        {
            get => periodSettings.hourly_hours;
            set
            {
                if (value != periodSettings.hourly_hours)
                {
                    periodSettings.hourly_hours = value;
                    OnPropertyChanged(nameof(Hourly_hours));
                }
            }
        }

        public int Daily_hour
        {
            get => periodSettings.daily_hour;
            set
            {
                if (value != periodSettings.daily_hour)
                {
                    periodSettings.daily_hour = value;
                    OnPropertyChanged(nameof(Daily_hour));
                }
            }
        }

        public int Daily_minutes
        {
            get => periodSettings.daily_minutes;
            set
            {
                if (value != periodSettings.daily_minutes)
                {
                    periodSettings.daily_minutes = value;
                    OnPropertyChanged(nameof(Daily_minutes));
                }
            }
        }

        public DayOfWeek Weekly_dayOfWeek
        {
            get => periodSettings.weekly_dayOfWeek;
            set
            {
                if (value != periodSettings.weekly_dayOfWeek)
                {
                    periodSettings.weekly_dayOfWeek = value;
                    OnPropertyChanged(nameof(Weekly_dayOfWeek));
                }
            }
        }

        public int Weekly_hour
        {
            get => periodSettings.weekly_hour;
            set
            {
                if (value != periodSettings.weekly_hour)
                {
                    periodSettings.weekly_hour = value;
                    OnPropertyChanged(nameof(Weekly_hour));
                }
            }
        }

        public int Weekly_minutes
        {
            get => periodSettings.weekly_minutes;
            set
            {
                if (value != periodSettings.weekly_minutes)
                {
                    periodSettings.weekly_minutes = value;
                    OnPropertyChanged(nameof(Weekly_minutes));
                }
            }
        }

        /// <summary>
        /// Property that returns a new <see cref="Periods.Period"/> value corresponding to the value of the properties
        /// of this <see cref="PeriodViewModel"/>.
        /// </summary>
        public Period Period
        {
            get
            {
                Period retVal = null;
                // Only the fields of the current type are used; for Daily with daily_hour 8 and
                // daily_minutes 30 this returns new Daily(8, 30), while the minutely, hourly and
                // weekly values are kept but ignored. A type value outside the six cases returns
                // null.
                switch (periodSettings.type)
                {
                    case PeriodType.Always:
                        retVal = new Always();
                        break;
                    case PeriodType.Minutely:
                        retVal = new Minutely(periodSettings.minutely_minutes);
                        break;
                    case PeriodType.Hourly:
                        retVal = new Hourly(periodSettings.hourly_hours);
                        break;
                    case PeriodType.Daily:
                        retVal = new Daily(periodSettings.daily_hour, periodSettings.daily_minutes);
                        break;
                    case PeriodType.Weekly:
                        retVal = new Weekly(periodSettings.weekly_dayOfWeek, periodSettings.weekly_hour, periodSettings.weekly_minutes);
                        break;
                    case PeriodType.Never:
                        retVal = new Never();
                        break;
                    default:
                        break;
                }
                return retVal;
            }
        }
        #endregion

        #region Constructor(s)

        public PeriodViewModel()
        {
            periodSettings = new PeriodSettings();
            // A new instance is inactive (Never). The other defaults stay in place while the type
            // changes, so switching to Minutely shows 5 minutes, Hourly shows 1 hour, and Weekly
            // starts on Monday at 00:00.
            periodSettings.type = PeriodType.Never;
            periodSettings.minutely_minutes = 5;
            periodSettings.hourly_hours = 1;
            periodSettings.daily_hour = 0;
            periodSettings.daily_minutes = 0;
            periodSettings.weekly_dayOfWeek = DayOfWeek.Monday;
            periodSettings.weekly_hour = 0;
            periodSettings.weekly_minutes = 0;

            // The backup holds meaningful values only between BeginEdit and EndEdit or CancelEdit.
            backupSettings = new PeriodSettings();
        }


        public PeriodViewModel(int ID) : this()
        {
            this.ID = ID;
        }


        public PeriodViewModel(int ID, PeriodType type) : this()
        {
            this.ID = ID;
            // Going through the setter raises PropertyChanged, but no handler can be attached yet
            // inside the constructor, so the null-conditional invoke does nothing.
            PeriodType = type;
        }
        #endregion Constructor(s)

        public bool ValidateData()
        {
            bool isValid = false;
            // Only Daily and Weekly have their ranges checked; Minutely and Hourly pass with any
            // number, including zero or negative, and a type outside the six cases yields false.
            switch (periodSettings.type)
            {
                case PeriodType.Always:
                case PeriodType.Minutely:
                case PeriodType.Hourly:
                case PeriodType.Never:
                    isValid = true;
                    break;
                case PeriodType.Daily:
                    // Hours must be 0 to 23 and minutes 0 to 59, so 24:00 fails because 24 < 24 is
                    // false, while 23:59 passes.
                    isValid = (periodSettings.daily_hour >= 0 && periodSettings.daily_hour < 24 && periodSettings.daily_minutes >= 0 && periodSettings.daily_minutes < 60);
                    break;
                case PeriodType.Weekly:
                    isValid = (periodSettings.weekly_hour >= 0 && periodSettings.weekly_hour < 24 && periodSettings.weekly_minutes >= 0 && periodSettings.weekly_minutes < 60);
                    break;
                default:
                    break;
            }
            return isValid;
        }

        #region IDataErrorInfo implementation
        public string Error
        {
            // Returning null means there is never an object-level error; all messages come per
            // field from the indexer.
            get => null;
        }
        public string this[string columnName]
        {
            get
            {
                string error = null;
                // The binding asks with a property name; the ranges here match ValidateData. Each
                // field is checked whatever the current PeriodType is, so a bad weekly hour still
                // reports an error while the type is Daily, and any other name returns null.
                switch (columnName)
                {
                    case nameof(Daily_hour):
                        if (periodSettings.daily_hour < 0 || periodSettings.daily_hour > 23)
                        {
                            error = Properties.Resources.PeriodCfgErrorHours;
                        }
                        break;
                    case nameof(Daily_minutes):
                        if (periodSettings.daily_minutes < 0 || periodSettings.daily_minutes > 59)
                        {
                            error = Properties.Resources.PeriodCfgErrorMinutes;
                        }
                        break;
                    case nameof(Weekly_hour):
                        if (periodSettings.weekly_hour < 0 || periodSettings.weekly_hour > 23)
                        {
                            error = Properties.Resources.PeriodCfgErrorHours;
                        }
                        break;
                    case nameof(Weekly_minutes):
                        if (periodSettings.weekly_minutes < 0 || periodSettings.weekly_minutes > 59)
                        {
                            error = Properties.Resources.PeriodCfgErrorMinutes;
                        }
                        break;
                    default:
                        break;
                }
                return error;
            }
        }
        #endregion
        private void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call means raising the event with no subscribers is a no-op
            // rather than an exception.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
