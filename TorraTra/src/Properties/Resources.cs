/*
 * The program's texts, in the language its messages already use.
 */
namespace TorraTra.Properties
{
    /// <summary>
    /// Every property returns a fixed Spanish text with no culture lookup, so the wording does not
    /// follow the system language.
    /// </summary>
    public static class Resources
    {
        /// <summary>
        /// Texts the license window shows for each outcome of checking a license key: valid,
        /// disabled, expired, failed, invalid, activation limit, server error, key file not
        /// written, tampered date, and missed online-check deadline.
        /// </summary>
        public static string AddLicenseWindowValidMessage => "Licencia válida.";
        public static string AddLicenseWindowDisabledMessage => "La licencia está deshabilitada.";
        public static string AddLicenseWindowExpiredMessage => "La licencia ha caducado.";
        public static string AddLicenseWindowErrorMessage => "Error al validar la licencia.";
        public static string AddLicenseWindowInvalidMessage => "El número de licencia no es válido.";
        public static string AddLicenseWindowMaxActivationsMessage => "Se ha alcanzado el número máximo de activaciones de la licencia.";
        public static string AddLicenseWindowServerMessage => "Error del servidor de validación de licencias.";
        public static string AddLicenseWindowKeyFileMessage => "No se pudo generar el fichero de la clave de licencia.";
        public static string AddLicenseWindowDateTampered => "La fecha del sistema ha sido manipulada.";
        public static string AddLicenseWindowOnlineValidationDeadlineReached => "Se ha superado el plazo para validar la licencia en línea.";
        /// <summary>
        /// Labels for the kinds of alarm source: input, channel and zero channel.
        /// </summary>
        public static string AlarmVideoInput => "Entrada";
        public static string AlarmVideoChannel => "Canal";
        public static string AlarmVideoZero => "Canal cero";
        public static string BalloonMinimized => "La aplicación sigue en ejecución en la bandeja del sistema.";
        public static string CloseAppQuestion => "¿Desea cerrar la aplicación?";
        public static string DeleteDeviceQuestion => "¿Desea eliminar el dispositivo seleccionado?";
        /// <summary>
        /// The same word, "Nunca", appears again under PeriodCfgNever; changing one entry does not
        /// change the other.
        /// </summary>
        public static string DeviceLastTimeOfflineNever => "Nunca";
        /// <summary>
        /// Status texts matching the DeviceStatus values that device logins set, such as wrong
        /// credentials, blocked account, offline, user limit reached and unknown device.
        /// </summary>
        public static string DeviceStatusWrongCredentials => "Credenciales incorrectas";
        public static string DeviceStatusAccountBlocked => "Cuenta bloqueada";
        public static string DeviceStatusOffline => "Desconectado";
        public static string DeviceStatusMaxUsers => "Máximo de usuarios alcanzado";
        public static string DeviceStatusUnknown => "Dispositivo desconocido";
        /// <summary>
        /// Holds a {0} placeholder for the number of days, to be filled by string.Format.
        /// </summary>
        public static string LicensingValidationTime => "La licencia caduca en {0} días.";
        public static string ListItemsUnknown => "Desconocido";
        public static string MessageAppStarted => "Aplicación iniciada";
        public static string MessageCheckConnectivity => "Comprobando la conectividad de los dispositivos";
        public static string MessageClosingApp => "Cerrando la aplicación";
        public static string MessageConectionToServerFailed => "Falló la conexión con el servidor";
        /// <summary>
        /// Ends with a colon and a space so the failure detail can be appended directly.
        /// </summary>
        public static string MessageFailedConnectivity => "Falló la comprobación de conectividad: ";
        public static string MessageFinishedApp => "Aplicación finalizada";
        public static string MessageRestart => "Es necesario reiniciar la aplicación para aplicar los cambios. ¿Desea reiniciarla ahora?";
        public static string MessageSaveConfigToLocal => "Guardando la configuración en local";
        public static string MessageSavePeriodConfig => "Guardando la configuración de períodos";
        public static string MessageSaveServerConfig => "Guardando la configuración del servidor";
        public static string NoGroup => "Sin grupo";
        public static string PeriodCfgAlways => "Siempre";
        public static string PeriodCfgNever => "Nunca";
        /// <summary>
        /// A fragment, "at", placed before a time of day in a period description.
        /// </summary>
        public static string PeriodCfgAt => "a las";
        public static string PeriodCfgEveryDays => "Todos los";
        public static string PeriodCfgEveryday => "Todos los días";
        /// <summary>
        /// The hour and minute prefixes share the same word, "Cada"; the unit comes from the
        /// singular and plural entries below.
        /// </summary>
        public static string PeriodCfgEveryHours => "Cada";
        public static string PeriodCfgEveryMinutes => "Cada";
        public static string PeriodCfgHour => "hora";
        public static string PeriodCfgHours => "horas";
        public static string PeriodCfgMinute => "minuto";
        public static string PeriodCfgMinutes => "minutos";
        /// <summary>
        /// These messages state the accepted ranges: hours 0 to 23 and minutes 0 to 59.
        /// </summary>
        public static string PeriodCfgErrorHours => "La hora debe estar entre 0 y 23.";
        public static string PeriodCfgErrorMinutes => "Los minutos deben estar entre 0 y 59.";
        public static string TrayIconExit => "Salir";
    }
}
