/*
 * Keeps the settings that link the application to one alarm receiving server in a value-type
 * record serialized with protobuf-net, and builds the matching ARCServer from that record after
 * deserialization. Editing follows IEditableObject: BeginEdit copies the record, CancelEdit writes
 * the copy back, and EndEdit disposes the live server when the values changed. After that, no
 * events are forwarded until ReinitServer builds a new server. Device view models are wired in
 * through SubscribeToEvents, and each handler passes an event on with the sender's DeviceID only
 * while a server exists, is enabled and reports itself connected. Routed command definitions for
 * the window and a delegate-backed ICommand sit alongside.
 */
#region Using Directives

using Link.Licensing.Extensions;
using Link.Licensing.Model;
using ProtoBuf;
using TorraTra.Model.Server;
using TorraTra.Model.Server.Manitou;
using TorraTra.Model.Server.S24;
using TorraTra.Model.Server.SBN;
using TorraTra.Model.Server.VDM;
using TorraTra.Utils;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using DeviceLib.Events;

#endregion

namespace TorraTra.ViewModel
{
  /// <summary>
  /// Routed commands used by the window. For each one, the first argument is the text shown to the
  /// user, the second is the command name WPF reports, and ViewCommands is the owner type.
  /// </summary>
  public static class ViewCommands
  {
    public static readonly RoutedUICommand OpenDeviceRegDlgCommand = new RoutedUICommand("Nuevo dispositivo", "OpenDeviceRegDlgCommand", typeof(ViewCommands));
    public static readonly RoutedUICommand EditDeviceCommand = new RoutedUICommand("Editar dispositivo", "EditDeviceCommand", typeof(ViewCommands));
    public static readonly RoutedUICommand CommitEditDeviceCommand = new RoutedUICommand("Guardar cambios", "CommitEditDeviceCommand", typeof(ViewCommands));
    public static readonly RoutedUICommand CancelEditDeviceCommand = new RoutedUICommand("Cancelar cambios", "CancelEditDeviceCommand", typeof(ViewCommands));
    public static readonly RoutedUICommand OpenServerConfDlgCommand = new RoutedUICommand("Configuración del servidor", "OpenServerConfDlgCommand", typeof(ViewCommands));
    public static readonly RoutedUICommand OpenPeriodSettingsDlgCommand = new RoutedUICommand("Configuración de períodos", "OpenPeriodSettingsDlgCommand", typeof(ViewCommands));
    public static readonly RoutedUICommand OpenAboutDlgCommand = new RoutedUICommand("Acerca de...", "OpenAboutDlgCommand", typeof(ViewCommands));
    public static readonly RoutedUICommand DeleteDeviceCommand = new RoutedUICommand("Elimina el dispositivo seleccionado", "DeleteDeviceCommand", typeof(ViewCommands));
    public static readonly RoutedUICommand ImportExportCommand = new RoutedUICommand("Abre la ventana para importar/exportar", "ImportExportCommand", typeof(ViewCommands));
    public static readonly RoutedUICommand OpenHelpWindowCommand = new RoutedUICommand("Abre la ventana de ayuda de la aplicación", "OpenHelpWindowCommand", typeof(ViewCommands));
    public static readonly RoutedUICommand OpenVideoPathDialogCommand = new RoutedUICommand("Abrir el dialogo para seleccionar la ruta local para los videos", "OpenVideoPathDialogCommand", typeof(ViewCommands));
    public static readonly RoutedUICommand OpenLogPathDialogCommand = new RoutedUICommand("Abrir el dialogo para seleccionar la ruta local para el log de eventos", "OpenLogPathDialogCommand", typeof(ViewCommands));
    public static readonly RoutedUICommand OpenOutputFilePathDialogCommand = new RoutedUICommand("Abre el dialogo para seleccionar la ruta del archivo destino", "OpenOutputFilePathDialogCommand", typeof(ViewCommands));
    public static readonly RoutedUICommand OpenImputFilePathDialogCommand = new RoutedUICommand("Abre el dialogo para seleccionar la ruta del archivo origen", "OpenImputFilePathDialogCommand", typeof(ViewCommands));
    public static readonly RoutedUICommand StartExportCommand = new RoutedUICommand("Empieza la exportacion de la lista de dispositivos a fichero", "StartExportCommand", typeof(ViewCommands));
    public static readonly RoutedUICommand StartImportCommand = new RoutedUICommand("Empieza la importación de la lista de dispositivos desde fichero", "StartImportCommand", typeof(ViewCommands));
    public static readonly RoutedUICommand ReconnectDeviceCommand = new RoutedUICommand("Reconectar con dispositivo", "ReconnectDeviceCommand", typeof(ViewCommands));
    public static readonly RoutedUICommand DisconnectDeviceCommand = new RoutedUICommand("Desconectar dispositivo", "DisconnectDeviceCommand", typeof(ViewCommands));
    public static readonly RoutedUICommand OpenImputFilePSSPathDialogCommand = new RoutedUICommand("Abre el dialogo para seleccionar la ruta del archivo SmartPSS origen", "OpenImputFilePSSPathDialogCommand", typeof(ViewCommands));
    public static readonly RoutedUICommand StartImportPSSCommand = new RoutedUICommand("Empieza la importación de la lista de dispositivos desde fichero SmartPSS", "StartImportPSSCommand", typeof(ViewCommands));
    public static readonly RoutedUICommand LoadEzvizDevicesCommand = new RoutedUICommand("Recargar dispositivos EZVIZ", "LoadEzvizDevicesCommand", typeof(ViewCommands));
    public static readonly RoutedUICommand ReconnectAllDevicesCommand = new RoutedUICommand("Reconectar todos los dispositivos", "ReconnectAllDevicesCommand", typeof(ViewCommands));
  }

  /// <summary>
  /// ICommand built from plain delegates that ignores the command parameter. CanExecuteChanged
  /// fires only when RaiseCanExecuteChanged is called, so bound controls query CanExecute again
  /// only at that point.
  /// </summary>
  public class DelegateCommand : System.Windows.Input.ICommand
  {
    private readonly Action executeMethod;
    private readonly Func<bool> canExecuteMethod;

    /// <summary>
    /// Chains to the two-argument constructor with a null predicate, which CanExecute treats as
    /// always enabled.
    /// </summary>
    public DelegateCommand(Action execute) : this(execute, null)
    {
    }

    /// <summary>
    /// Execute invokes executeMethod directly, so it must be non-null. canExecuteMethod may be
    /// null.
    /// </summary>
    public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
    {
      this.executeMethod = executeMethod;
      this.canExecuteMethod = canExecuteMethod;
    }
    /// <summary>
    /// The parameter is unused. Without a predicate the result is true; otherwise the predicate's
    /// answer is returned unchanged.
    /// </summary>
    public bool CanExecute(object parameter)
    {
      if (this.canExecuteMethod == null)
        return true;
      return this.canExecuteMethod();
    }

    public void Execute(object parameter)
    {
      this.executeMethod();
    }

    public event EventHandler CanExecuteChanged;

    public void RaiseCanExecuteChanged()
    {
      // Reading the field into a local first means a handler removed between the null check and
      // the call cannot turn the call into a null invocation.
      EventHandler ev = this.CanExecuteChanged;
      if (ev != null)
        ev(this, EventArgs.Empty);
    }
  }

  /// <summary>
  /// Only serverSettings is marked for serialization, as field 1. The live server, the handler
  /// delegates, the edit state, Connected and Enabled are not saved. ReinitServer is hooked to run
  /// after deserialization and builds the server from the restored settings.
  /// </summary>
  [ProtoContract]
  public class ServerViewModel : INotifyPropertyChanged, IEditableObject
  {
    /// <summary>
    /// Fallback recording folder under the machine-wide application data folder. ServerLocalRecPath
    /// returns it when no recording path is stored.
    /// </summary>
    private static readonly String S24_VIDEO_BASEDIR = Environment.GetFolderPath(
               System.Environment.SpecialFolder.CommonApplicationData) + "\\" +
               Globals.MANUFACTURER + "\\" + Globals.PRODUCT_NAME + "\\video";
    /// <summary>
    /// Fallback event log folder under the current user's documents folder. ServerLocalLogPath
    /// returns it when no log path is stored.
    /// </summary>
    private static readonly String S24_EVENT_BASEDIR = Environment.GetFolderPath(
               System.Environment.SpecialFolder.Personal) + "\\" +
               Globals.MANUFACTURER + "\\" + Globals.PRODUCT_NAME + "\\S24Log";

    /// <summary>
    /// Live link to the centre. It is null until ReinitServer runs and again after
    /// DisconnectArcServer, which is why every forwarding handler checks it before use.
    /// </summary>
    private ARCServer theArcServer;
    
    /// <summary>
    /// The handler delegates are created once in the constructors and kept in fields, so
    /// SubscribeToEvents and UnsubscribeToEvents add and remove the same delegate objects.
    /// </summary>
    private DeviceLib.Device.StatusEventHandler statusEventHandler;
    private DeviceLib.Device.ConnectionEventHandler connectionEventHandler;  
    private DeviceLib.Device.AlarmEventHandler alarmEventHandler;
    private DeviceLib.Device.HardDiskEventHandler hardDiskEventHandler;
    private DeviceLib.Device.VideoLossEventHandler videoLossEventHandler;
    private DeviceLib.Device.VideoMaskingEventHandler videoMaskingEventHandler;
    private DeviceLib.Device.MotionDetectionEventHandler motionDetectionEventHandler;
    private DeviceLib.Device.ExitRegionEventHandler exitRegionEventHandler;
    private DeviceLib.Device.EnterRegionEventHandler enterRegionEventHandler;
    private DeviceLib.Device.LineCrossingEventHandler lineCrossingEventHandler;
    private DeviceLib.Device.IntrusionEventHandler intrusionEventHandler;
    private ARCServer.ServerConnectionEventHandler serverConnectionEventHandler;

    /// <summary>
    /// The only serialized state. Because it is a struct, assigning it copies all ten fields.
    /// </summary>
    [ProtoMember(1)] private ServerSettings serverSettings;
    /// <summary>
    /// Copy taken by BeginEdit. CancelEdit and EndEdit reset it to default.
    /// </summary>
    private ServerSettings backupSettings;

    private bool isInEditMode = false;

    /// <summary>
    /// Mirrors the online state the server reports, and EndEdit clears it when the settings
    /// changed. The forwarding handlers check theArcServer.Connected, not this flag.
    /// </summary>
    private bool theConnected;
    /// <summary>
    /// Wanted enabled state. Both constructors set it to true, and it is pushed to the server by
    /// ReinitServer and by the Enabled setter.
    /// </summary>
    private bool theIsEnabled;

    public event PropertyChangedEventHandler PropertyChanged;
    public void BeginEdit()
    {
      // The guard keeps a second BeginEdit during an edit from overwriting the first copy.
      if (!isInEditMode)
      {
        // ServerSettings is a struct, so this stores a copy. Property setters change only
        // serverSettings afterwards, which leaves the copy intact for CancelEdit and for the
        // comparison in EndEdit.
        this.backupSettings = this.serverSettings;

        isInEditMode = true;
      }
    }

    public void CancelEdit()
    {
      if (isInEditMode)
      {
        // Fields are written directly instead of through the property setters, so no
        // PropertyChanged notifications are raised for the restored values.
        this.serverSettings.address = this.backupSettings.address;
        this.serverSettings.port = this.backupSettings.port;
        this.serverSettings.gatewayID = this.backupSettings.gatewayID;
        this.serverSettings.commType = this.backupSettings.commType;
        this.serverSettings.testID = this.backupSettings.testID;
        this.serverSettings.testFrequency = this.backupSettings.testFrequency;
        this.serverSettings.localLogPath = this.backupSettings.localLogPath;
        this.serverSettings.localRecPath = this.backupSettings.localRecPath;
        this.serverSettings.syslogEnabled = this.backupSettings.syslogEnabled;
        this.serverSettings.selectedServer = this.backupSettings.selectedServer;
        this.backupSettings = default(ServerSettings);

        isInEditMode = false;
      }
    }

    public void EndEdit()
    {
      if (isInEditMode)
      {
        // Uses the overloaded != of ServerSettings, which compares field values. Editing the port
        // from 5000 to 5001 disposes the live server; an edit that ends with the original values
        // keeps the connection.
        if (this.serverSettings != this.backupSettings)
        {
          this.Connected = false;
          // Afterwards theArcServer is null, so the forwarding handlers stay silent until
          // ReinitServer builds a server from the edited settings.
          this.DisconnectArcServer();
        }

        this.backupSettings = default(ServerSettings);
        isInEditMode = false;
      }
    }

    /// <summary>
    /// A null or empty stored path falls back to S24_VIDEO_BASEDIR. That folder is created on disk
    /// only for the S24 type but is returned for every type, so reading this property can touch the
    /// file system.
    /// </summary>
    public String ServerLocalRecPath
    {
      get
      {
        if (serverSettings.localRecPath == String.Empty || serverSettings.localRecPath == null) 
        {
          if (ServerType.S24 == SelectedServer)
          {
            System.IO.Directory.CreateDirectory(S24_VIDEO_BASEDIR);
          }
          return S24_VIDEO_BASEDIR;          
        }
        else
        {
          // CreateDirectory does nothing when the folder already exists and throws for an invalid
          // path, so a bad stored path surfaces as an exception from this getter.
          System.IO.Directory.CreateDirectory(serverSettings.localRecPath);
          return serverSettings.localRecPath;
        }
      }
      set
      {
        // The value is stored as given, so setting an empty string makes the getter report the
        // fallback folder again. For the S24 type the change is also pushed to theArcServer when
        // one exists.
        if (serverSettings.localRecPath != value)
        {
          serverSettings.localRecPath = value;
          if (ServerType.S24 == SelectedServer && theArcServer != null)
          {
            theArcServer.LocalRecordingPath = serverSettings.localRecPath;            
          }
          this.OnPropertyChanged("ServerLocalRecPath");
        }
      }
    }

    /// <summary>
    /// Same fallback scheme as ServerLocalRecPath, using S24_EVENT_BASEDIR under the user's
    /// documents folder.
    /// </summary>
    public String ServerLocalLogPath
    {
      get
      {
        if (serverSettings.localLogPath == String.Empty || serverSettings.localLogPath == null)
        {
          if (ServerType.S24 == SelectedServer)
          {
            System.IO.Directory.CreateDirectory(S24_EVENT_BASEDIR);
          }
          return S24_EVENT_BASEDIR;
        }
        else
        {
          System.IO.Directory.CreateDirectory(serverSettings.localLogPath);
          return serverSettings.localLogPath;

        }
      }
      set
      {
        if (serverSettings.localLogPath != value)
        {
          serverSettings.localLogPath = value;
          // Only the S24 type receives the new log path while running. ReinitServer passes the
          // paths into the constructor only for the S24 and Standalone types.
          if (ServerType.S24 == SelectedServer && theArcServer != null)
          {
            theArcServer.LocalLogPath = serverSettings.localLogPath;
          }
          this.OnPropertyChanged("ServerLocalLogPath");
        }
      }
    }

    /// <summary>
    /// Changing this has no effect on a running server. It is read only when ReinitServer builds an
    /// S24 or Standalone server.
    /// </summary>
    public bool SyslogEnabled
    {
      get
      {
        return serverSettings.syslogEnabled;
      }
      set
      {
        if (value != serverSettings.syslogEnabled)
        {
          serverSettings.syslogEnabled = value;
          this.OnPropertyChanged("SyslogEnabled");
        }
      }
    }


    /// <summary>
    /// This setter and the ones below only update the record and notify bindings. A running server
    /// keeps the values it was built with until EndEdit sees a difference and ReinitServer builds a
    /// new server.
    /// </summary>
    public String ServerAddress
    {
      get
      {
        return serverSettings.address;
      }
      set
      {
        if (value != serverSettings.address)
        {
          serverSettings.address = value;
          this.OnPropertyChanged("ServerAddress");
        }
      }
    }

    /// <summary>
    /// Stored without range checks; ValidateData applies the port range.
    /// </summary>
    public int ServerPort
    {
      get
      {
        return serverSettings.port;
      }
      set
      {
        if (value != serverSettings.port)
        {
          serverSettings.port = value;
          this.OnPropertyChanged("ServerPort");
        }
      }
    }

    /// <summary>
    /// Passed to a server only for the Manitou type, where ValidateData requires it to be positive.
    /// </summary>
    public int ServerGatewayID
    {
      get
      {
        return serverSettings.gatewayID;
      }
      set
      {
        if (value != serverSettings.gatewayID)
        {
          serverSettings.gatewayID = value;
          this.OnPropertyChanged("ServerGatewayID");
        }
      }
    }

    public ServerCommType ServerCommType
    {
      get
      {
        return serverSettings.commType;
      }
      set
      {
        if (value != serverSettings.commType)
        {
          serverSettings.commType = value;
          this.OnPropertyChanged("ServerCommType");
        }
      }
    }

    /// <summary>
    /// Required only for the Manitou type with discontinuous communication. Every other type is
    /// built with a null test ID.
    /// </summary>
    public String ServerTestID
    {
      get
      {
        return serverSettings.testID;
      }
      set
      {
        if (value != serverSettings.testID)
        {
          serverSettings.testID = value;
          this.OnPropertyChanged("ServerTestID");
        }
      }
    }

    /// <summary>
    /// ReinitServer multiplies this by 60 * 1000, so a stored 5 reaches the server as 300000. Other
    /// types get -1 instead.
    /// </summary>
    public int ServerTestFrequency
    {
      get
      {
        return serverSettings.testFrequency;
      }
      set
      {
        if (value != serverSettings.testFrequency)
        {
          serverSettings.testFrequency = value;
          this.OnPropertyChanged("ServerTestFrequency");
        }
      }
    }


    /// <summary>
    /// Set from the server's connection events and cleared by EndEdit. It drives no forwarding
    /// decision.
    /// </summary>
    public bool Connected
    {
      get
      {
        return theConnected;
      }
      set
      {
        if (value != theConnected)
        {
          theConnected = value;
          this.OnPropertyChanged("Connected");
        }
      }
    }

    /// <summary>
    /// Unlike the other setters this raises no PropertyChanged. The value goes to the live server
    /// when one exists; otherwise ReinitServer applies it when the server is built.
    /// </summary>
    public bool Enabled
    {
      get { return theIsEnabled; }
      set
      {
        if (theIsEnabled != value)
        {
          theIsEnabled = value;
          if (theArcServer != null)
          {
            theArcServer.Enabled = value;
          }
        }
      }
    }

    /// <summary>
    /// Chooses which server class ReinitServer constructs and which rules ValidateData and the path
    /// getters apply. Changing it does not replace a live server on its own.
    /// </summary>
    public ServerType SelectedServer
    {
      get { return serverSettings.selectedServer; }
      set
      {
        if (value != serverSettings.selectedServer)
        {
          serverSettings.selectedServer = value;
          this.OnPropertyChanged("SelectedServer");
        }
      }
    }

    /// <summary>
    /// serverSettings starts at its default: null strings, zero numbers, false and the zero value
    /// of ServerType.
    /// </summary>
    public ServerViewModel()
    {
      serverConnectionEventHandler = this._serverConnectionEventHandler;
      statusEventHandler = this._statusEventHandler;
      connectionEventHandler = this._connectionEventHandler;
      alarmEventHandler = this._alarmEventHandler;
      hardDiskEventHandler = this._hardDiskErrorEventHandler;
      videoLossEventHandler = this._videoLossEventHandler;
      videoMaskingEventHandler = this._videoMaskingEventHandler;
      motionDetectionEventHandler = this._motionDetectionEventHandler;
      exitRegionEventHandler = this._exitRegionEventHandler;
      enterRegionEventHandler = this._enterRegionEventHandler;
      intrusionEventHandler = this._intrusionHandler;
      lineCrossingEventHandler = this._lineCrossingEventHandler;
      theIsEnabled = true;
    }

    /// <summary>
    /// Goes through the SelectedServer setter, so PropertyChanged is raised when the type differs
    /// from the default. No listener can be attached yet at this point.
    /// </summary>
    public ServerViewModel(ServerType selectedServer)
    {
      serverConnectionEventHandler = this._serverConnectionEventHandler;
      statusEventHandler = this._statusEventHandler;
      connectionEventHandler = this._connectionEventHandler;
      alarmEventHandler = this._alarmEventHandler;
      hardDiskEventHandler = this._hardDiskErrorEventHandler;
      videoLossEventHandler = this._videoLossEventHandler;
      videoMaskingEventHandler = this._videoMaskingEventHandler;
      motionDetectionEventHandler = this._motionDetectionEventHandler;
      exitRegionEventHandler = this._exitRegionEventHandler;
      enterRegionEventHandler = this._enterRegionEventHandler;
      intrusionEventHandler = this._intrusionHandler;
      lineCrossingEventHandler = this._lineCrossingEventHandler;
      theIsEnabled = true;
      SelectedServer = selectedServer;
    }

    /// <summary>
    /// Subscribing the same device twice adds every handler twice, and each event is then forwarded
    /// twice. While subscribed, the device's events hold references to this view model.
    /// </summary>
    public void SubscribeToEvents(DeviceViewModel aDevice)
    {
      aDevice.StatusEvent += statusEventHandler;
      aDevice.ConnectionEvent += connectionEventHandler;
      aDevice.AlarmEvent += alarmEventHandler;
      aDevice.HardDiskEvent += hardDiskEventHandler;
      aDevice.VideoLossEvent += videoLossEventHandler;
      aDevice.VideoMaskingEvent += videoMaskingEventHandler;
      aDevice.MotionDetectionEvent += motionDetectionEventHandler;
      aDevice.LineCrossingEvent += lineCrossingEventHandler;
      aDevice.ExitRegionEvent += exitRegionEventHandler;
      aDevice.EnterRegionEvent += enterRegionEventHandler;
      aDevice.IntrusionEvent += intrusionEventHandler;
    }

    /// <summary>
    /// Must receive the same device object that was subscribed so that each of the stored delegates
    /// is removed.
    /// </summary>
    public void UnsubscribeToEvents(DeviceViewModel aDevice)
    {
      aDevice.StatusEvent -= statusEventHandler;
      aDevice.ConnectionEvent -= connectionEventHandler;
      aDevice.AlarmEvent -= alarmEventHandler;
      aDevice.HardDiskEvent -= hardDiskEventHandler;
      aDevice.VideoLossEvent -= videoLossEventHandler;
      aDevice.VideoMaskingEvent -= videoMaskingEventHandler;
      aDevice.MotionDetectionEvent -= motionDetectionEventHandler;
      aDevice.LineCrossingEvent -= lineCrossingEventHandler;
      aDevice.ExitRegionEvent -= exitRegionEventHandler;
      aDevice.EnterRegionEvent -= enterRegionEventHandler;
      aDevice.IntrusionEvent -= intrusionEventHandler;
    }

    /// <summary>
    /// Connected is set from the server only here; ReinitServer attaches this handler to each
    /// server it builds.
    /// </summary>
    private void _serverConnectionEventHandler(Object sender, Model.Server.ServerConnectionEventArgs args)
    {
      this.Connected = args.IsOnline;
    }

    /// <summary>
    /// Every forwarding handler below uses the same gate. Events that arrive while the server is
    /// missing, disabled or offline are not passed on. The sender must be a DeviceViewModel, and
    /// its DeviceID identifies the device to the server.
    /// </summary>
    private void _statusEventHandler(Object sender, StatusEventArgs args)
    {
      if (this.theArcServer != null && this.theArcServer.Enabled && this.theArcServer.Connected)
      {
        String uniqueDeviceID = ((DeviceViewModel)sender).DeviceID;

        this.theArcServer.deviceStatusChange(uniqueDeviceID, args.DeviceStatus, null);
      }
    }

    private void _connectionEventHandler(Object sender, ConnectionEventArgs args)
    {

      if (this.theArcServer != null && this.theArcServer.Enabled && this.theArcServer.Connected)
      {
        String uniqueDeviceID = ((DeviceViewModel)sender).DeviceID;
        this.theArcServer.deviceOnlineStatusChange(uniqueDeviceID, args.ConnectivityLevel, null);
      }
    }

    /// <summary>
    /// With video attachments, only the first Changeset entry is sent along with them, so Changeset
    /// is expected to hold at least one entry then. Without attachments, the whole changeset goes
    /// to the other overload together with the alarm ID.
    /// </summary>
    private void _alarmEventHandler(Object sender, GenericEventArgs args, String alarmUniqueID)
    {
      if (this.theArcServer != null && this.theArcServer.Enabled && this.theArcServer.Connected)
      {
        String uniqueDeviceID = ((DeviceViewModel)sender).DeviceID;

        if(args.VideoAttachments != null)
        {
          this.theArcServer.handleAlarmEvent(uniqueDeviceID, (args.Changeset)[0], args.VideoAttachments, alarmUniqueID);
        }
        else
        {
          this.theArcServer.handleAlarmEvent(uniqueDeviceID, args.Changeset, alarmUniqueID);
        }
      }
    }

    /// <summary>
    /// No attachments or alarm ID exist for disk events, so the whole changeset is sent with null
    /// as the last argument.
    /// </summary>
    private void _hardDiskErrorEventHandler(Object sender, DeviceLib.Events.HardDiskEventArgs args)
    {
      if (this.theArcServer != null && this.theArcServer.Enabled && this.theArcServer.Connected)
      {
        this.theArcServer.handleHardDiskEvent(((DeviceViewModel)sender).DeviceID, args.Changeset, null);
      }
    }

    /// <summary>
    /// The video loss signature has no alarm ID, so null is passed in that position.
    /// </summary>
    private void _videoLossEventHandler(Object sender, GenericEventArgs args)
    {
      if (this.theArcServer != null && this.theArcServer.Enabled && this.theArcServer.Connected)
      {
        String uniqueDeviceID = ((DeviceViewModel)sender).DeviceID;

        this.theArcServer.handleVideoLossEvent(uniqueDeviceID, args.Changeset, null);
      }
    }

    /// <summary>
    /// Same attachment split as _alarmEventHandler, routed to the masking call.
    /// </summary>
    private void _videoMaskingEventHandler(Object sender, GenericEventArgs args, String alarmUniqueID)
    {
      if (this.theArcServer != null && this.theArcServer.Enabled && this.theArcServer.Connected)
      {
        String uniqueDeviceID = ((DeviceViewModel)sender).DeviceID;

        if (args.VideoAttachments != null)
        {
          this.theArcServer.handleVideoMaskingEvent(uniqueDeviceID, (args.Changeset)[0], args.VideoAttachments, alarmUniqueID);
        }
        else
        {
          this.theArcServer.handleVideoMaskingEvent(uniqueDeviceID, args.Changeset, alarmUniqueID);
        }
      }
    }

    /// <summary>
    /// Same attachment split as _alarmEventHandler, routed to the motion detection call.
    /// </summary>
    private void _motionDetectionEventHandler(Object sender, GenericEventArgs args, String alarmUniqueID)
    {
      if (this.theArcServer != null && this.theArcServer.Enabled && this.theArcServer.Connected)
      {
        String uniqueDeviceID = ((DeviceViewModel)sender).DeviceID;

        if (args.VideoAttachments != null)
        {
          this.theArcServer.handleMotionDetectionEvent(uniqueDeviceID, (args.Changeset)[0], args.VideoAttachments, alarmUniqueID);
        }
        else
        {
          this.theArcServer.handleMotionDetectionEvent(uniqueDeviceID, args.Changeset, alarmUniqueID);
        }
      }
    }

    /// <summary>
    /// Same attachment split as _alarmEventHandler, routed to the line crossing call.
    /// </summary>
    private void _lineCrossingEventHandler(Object sender, GenericEventArgs args, String alarmUniqueID)
    {
      if (this.theArcServer != null && this.theArcServer.Enabled && this.theArcServer.Connected)
      {
        String uniqueDeviceID = ((DeviceViewModel)sender).DeviceID;

        if (args.VideoAttachments != null)
        {
          this.theArcServer.handleLineCrossingEvent(uniqueDeviceID, (args.Changeset)[0], args.VideoAttachments, alarmUniqueID);
        }
        else
        {
          this.theArcServer.handleLineCrossingEvent(uniqueDeviceID, args.Changeset, alarmUniqueID);
        }
      }
    }

    /// <summary>
    /// Same attachment split as _alarmEventHandler, routed to the region entry call.
    /// </summary>
    private void _enterRegionEventHandler(Object sender, GenericEventArgs args, String alarmUniqueID)
    {
      if (this.theArcServer != null && this.theArcServer.Enabled && this.theArcServer.Connected)
      {
        String uniqueDeviceID = ((DeviceViewModel)sender).DeviceID;

        if (args.VideoAttachments != null)
        {
          this.theArcServer.handleEnterRegionEvent(uniqueDeviceID, (args.Changeset)[0], args.VideoAttachments, alarmUniqueID);
        }
        else
        {
          this.theArcServer.handleEnterRegionEvent(uniqueDeviceID, args.Changeset, alarmUniqueID);

        }
      }
    }

    /// <summary>
    /// Same attachment split as _alarmEventHandler, routed to the region exit call.
    /// </summary>
    private void _exitRegionEventHandler(Object sender, GenericEventArgs args, String alarmUniqueID)
    {
      if (this.theArcServer != null && this.theArcServer.Enabled && this.theArcServer.Connected)
      {
        String uniqueDeviceID = ((DeviceViewModel)sender).DeviceID;

        if (args.VideoAttachments != null)
        {
          this.theArcServer.handleExitRegionEvent(uniqueDeviceID, (args.Changeset)[0], args.VideoAttachments, alarmUniqueID);
        }
        else
        {
          this.theArcServer.handleExitRegionEvent(uniqueDeviceID, args.Changeset, alarmUniqueID);
        }
      }
    }

    /// <summary>
    /// Same attachment split as _alarmEventHandler, routed to the intrusion call.
    /// </summary>
    private void _intrusionHandler(Object sender, GenericEventArgs args, String alarmUniqueID)
    {
      if (this.theArcServer != null && this.theArcServer.Enabled && this.theArcServer.Connected)
      {
        String uniqueDeviceID = ((DeviceViewModel)sender).DeviceID;

        if (args.VideoAttachments != null)
        {
          this.theArcServer.handleIntrusionEvent(uniqueDeviceID, (args.Changeset)[0], args.VideoAttachments, alarmUniqueID);
        }
        else
        {
          this.theArcServer.handleIntrusionEvent(uniqueDeviceID, args.Changeset, alarmUniqueID);
        }
      }
    }

    /// <summary>
    /// Copies the delegate before the null check, as RaiseCanExecuteChanged does.
    /// </summary>
    private void OnPropertyChanged(String propertyName)
    {
      PropertyChangedEventHandler handler = this.PropertyChanged;
      if (handler != null)
      {
        handler(this, new PropertyChangedEventArgs(propertyName));
      }
    }

    /// <summary>
    /// Runs automatically once protobuf-net has filled serverSettings, and may also be called
    /// directly to rebuild the server from the current settings.
    /// </summary>
    [ProtoAfterDeserialization]
    public void ReinitServer()
    {
      switch(SelectedServer)
      {
        case ServerType.Manitou:          
          // Only this type gets the gateway, the test ID and a real test interval; the frequency
          // is scaled as described at ServerTestFrequency.
          this.theArcServer = new ManitouServer(ServerAddress, ServerPort, ServerGatewayID, ServerTestID, ServerTestFrequency * 60 * 1000, true);
          break;
        case ServerType.SBN:
          this.theArcServer = new SBNServer(ServerAddress, ServerPort, 0, null, -1, true);  /*SBN no gestiona test*/
          break;
        case ServerType.VDM:
          this.theArcServer = new VDMServer(ServerAddress, ServerPort, 0, null, -1, true);  /*VDM no gestiona test*/
          break;
        // This type and the next reuse VDMServer with the same arguments as the VDM case.
        case ServerType.Softguard:
          this.theArcServer = new VDMServer(ServerAddress, ServerPort, 0, null, -1, true);
          break;

        case ServerType.Avante:
          this.theArcServer = new VDMServer(ServerAddress, ServerPort, 0, null, -1, true);
          break;
        // Both types share S24Server, the only class given the local paths and the syslog flag.
        // Reading the path properties here may create the folders.
        case ServerType.Standalone:
        case ServerType.S24:
          this.theArcServer = new S24Server(this.ServerAddress, ServerPort, 0, ServerLocalRecPath, ServerLocalLogPath, SyslogEnabled, null, -1, true);
          break;
        default:
          SDM.SDMLogger.Info("ServerViewModel", "Server not found");
          break;
      }

      // The steps below apply to whichever server was built. Only the two known comm types are
      // mapped; any other value leaves the server's own CommType untouched.
      this.theArcServer.ServerConnectionEvent += serverConnectionEventHandler;
      if (this.ServerCommType == ServerCommType.Continuous)
      {
        this.theArcServer.CommType = TorraTra.Model.Server.CommType.CONTINOUS;
      }
      else if (this.ServerCommType == ServerCommType.Discontinuous)
      {
        this.theArcServer.CommType = TorraTra.Model.Server.CommType.DISCONTINOUS;
      }      
      // Pushes the current Enabled flag so the new server matches the view model.
      this.theArcServer.Enabled = this.theIsEnabled;
    }
    

    /// <summary>
    /// Repeated calls do nothing once the field is null.
    /// </summary>
    public void DisconnectArcServer()
    {
      if (this.theArcServer != null)
      {
        this.theArcServer.Dispose();
        this.theArcServer = null;
      }
    }

    /// <summary>
    /// Every type needs a non-empty address and a port from 1 to 65535 inclusive. The Manitou type
    /// also needs a positive gateway ID and, when discontinuous, a non-empty test ID and a positive
    /// frequency. For example, Manitou with port 1234 and gateway 0 fails, while SBN with the same
    /// values passes.
    /// </summary>
    public Boolean ValidateData()
    {
      Boolean isValid = false;
      if (ServerType.Manitou == this.SelectedServer)
      {
        isValid = !String.IsNullOrEmpty(ServerAddress) && ServerPort > 0 && ServerPort <= 65535 && ServerGatewayID > 0;
        if (isValid && this.ServerCommType == ServerCommType.Discontinuous)
        {
          isValid = !String.IsNullOrEmpty(ServerTestID) && ServerTestFrequency > 0;
        }
      }
      else if (ServerType.SBN == this.SelectedServer)
      {
        isValid = !String.IsNullOrEmpty(ServerAddress) && ServerPort > 0 && ServerPort <= 65535;
      }
      else if (ServerType.VDM == this.SelectedServer)
      {
        isValid = !String.IsNullOrEmpty(ServerAddress) && ServerPort > 0 && ServerPort <= 65535;
      }
      else
      {
        isValid = !String.IsNullOrEmpty(ServerAddress) && ServerPort > 0 && ServerPort <= 65535;
      }
      return isValid;
    }

    /// <summary>
    /// The protobuf field numbers 1 to 10 identify each setting in saved data, so renumbering them
    /// stops existing data from loading into the right fields.
    /// </summary>
    [ProtoContract]
    private struct ServerSettings
    {
      [ProtoMember(1)]  internal String address;
      [ProtoMember(2)]  internal int port;
      [ProtoMember(3)]  internal int gatewayID;
      [ProtoMember(4)]  internal ServerCommType commType;
      [ProtoMember(5)]  internal String testID;
      [ProtoMember(6)]  internal int testFrequency;                
      [ProtoMember(7)]  internal String localLogPath;
      [ProtoMember(8)]  internal String localRecPath;
      /// <summary>
      /// IsRequired makes protobuf-net write the flag even when it is false.
      /// </summary>
      [ProtoMember(9, IsRequired = true)]  internal bool syslogEnabled;
      [ProtoMember(10)] internal ServerType selectedServer;

      /// <summary>
      /// Both operators delegate to Equals, so comparing two copies compares field values.
      /// </summary>
      public static Boolean operator ==(ServerSettings ss1, ServerSettings ss2)
      {
        return ss1.Equals(ss2);
      }
      public static Boolean operator !=(ServerSettings ss1, ServerSettings ss2)
      {
        return !ss1.Equals(ss2);
      }

      /// <summary>
      /// A constant hash keeps any two values that Equals treats as equal hashing alike.
      /// </summary>
      public override int GetHashCode()
      {
        return 0;
      }

      /// <summary>
      /// All ten fields are compared. For address and testID, null and empty count as equal, so
      /// null against "" matches. The two paths use ==, so a null path and an empty path count as
      /// different.
      /// </summary>
      public override bool Equals(object obj)
      {
        bool isEqual = false;
        if (obj is ServerSettings)
        {
          ServerSettings compo = (ServerSettings)obj;
          if ((String.IsNullOrEmpty(this.address) && String.IsNullOrEmpty(compo.address)) ||
            (String.Equals(this.address, compo.address)))
          {
            if ((this.port == compo.port) && (this.gatewayID == compo.gatewayID) && (this.commType == compo.commType) &&
            (this.localLogPath == compo.localLogPath) && (this.localRecPath == compo.localRecPath) &&
            (this.syslogEnabled == compo.syslogEnabled) && (this.selectedServer == compo.selectedServer))
            {
              isEqual = ((String.IsNullOrEmpty(this.testID) && String.IsNullOrEmpty(compo.testID)) ||
                (String.Equals(this.testID, compo.testID))) && (this.testFrequency == compo.testFrequency);
            }
          }
        }

        return isEqual;
      }
    }
  }
}
