/*
 * Static entry point that starts the vendor SDKs selected by a flag list, then probes an address
 * with each selected vendor's device class in parallel and returns the first one that connects.
 * Init must run before CreateDevice, ManageDevice, GetDevice or the callbacks, because it stores
 * the flag list and creates the shared device dictionary. Devices registered in that dictionary
 * under their key receive the alarm events that the native SDKs deliver to the two static
 * callbacks. Separate methods sign in to the cloud relay by fetching an access token over HTTP and
 * handing it to the native SDK, and Uninitialize releases the SDKs in the background.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using HCNetSDK;
using DHNetSDK;
using XOSDK;
using UNVSDK;
using MelraRia;
using System.Net.Http;
using Newtonsoft.Json;
using static DeviceLib.Common.EntrustedDeviceServerResponse;
using System.Net;
using System.Runtime.InteropServices;
using SASMSDK;

namespace DeviceLib
{

    /// <summary>
    /// Access to Device Management operations.
    /// </summary>
    public class DeviceManager
    {
        //Max time in ms to wait for a connection
        private static readonly int CONNECTION_TIMEOUT_MS = 2000;

        //Max number of retries starting a connection.
        private static readonly int CONNECTION_RETRIES = 2;

        //Max total timeout.
        private static readonly int WAIT_TIMEOUT = 2000;

        /// <summary>
        /// Map containing SDKs which we have logged in (key,Device).
        /// </summary>
        private static ConcurrentDictionary< string, Device > devices;

        /// <summary>
        /// SDKs logFiles folder.
        /// </summary>
        private static readonly string LOG_BASEDIR = Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData ) + @"\" +
                                                     ( (AssemblyCompanyAttribute) Attribute.GetCustomAttribute( Assembly.GetExecutingAssembly( ), typeof( AssemblyCompanyAttribute ), false ) ).Company + @"\" +
                                                     ( (AssemblyTitleAttribute) Attribute.GetCustomAttribute( Assembly.GetExecutingAssembly( ), typeof( AssemblyTitleAttribute ), false ) ).Title + @"\Logs";

        /// <summary>
        /// Is this manager initialized?
        /// </summary>
        private static bool theIsInitialized = false;

        /// <summary>
        /// SDKs used.
        /// </summary>
        private static List< bool > theSDKs;

        /// <summary>
        /// SDKs callback functions.
        /// </summary>
        private static readonly CHCNetSDK.MSGCallBack FendatorEventCallback = new CHCNetSDK.MSGCallBack( _FendatorEventCallback );
        /// <summary>
        /// Holding both delegates in static readonly fields keeps them alive for as long as the
        /// native SDKs may call them; a delegate created inline at registration could be
        /// garbage-collected while native code still holds its pointer.
        /// </summary>
        private static readonly fMessCallBack XSecurityEventCallback = new fMessCallBack( _XSecurityEventCallback );

        static DeviceManager( )
        {
            // The first assignment replaces the whole process-wide protocol set with TLS 1.2
            // alone, and the following lines clear bits and then add TLS 1.1 and 1.2, so the
            // result is TLS 1.1 plus 1.2. Because this is the static constructor, it takes effect
            // before any member of this class runs, including the token request.
            ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Ssl3;
            ServicePointManager.SecurityProtocol &= ~((SecurityProtocolType) 0x000000c0); // TLS 1.0
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        public DeviceManager( )
        {
        }

        /// <summary>
        /// Initializes the DeviceManager
        /// </summary>
        /// <param name="sdks">SDKs list: 0. Uniview, 1. Fendator, 2. X Security, 3. Ezviz, 4. Britelio, 5, SasmSmart</param>
        public static void Init( List< bool > sdks )
        {
            // The flag list is stored on every call, even after initialization. A later Init
            // therefore changes which vendors CreateDevice probes, but it does not start SDKs that
            // were skipped the first time. The list must hold at least six entries, since index 5
            // is read here and in CreateDevice.
            theSDKs = sdks;

            // The log folder sits under the common application data folder, named from the
            // assembly's company and title attributes, and it is created before any SDK is pointed
            // at it.
            if ( !Directory.Exists( LOG_BASEDIR ) )
            { Directory.CreateDirectory( LOG_BASEDIR ); }

            // Each SDK block swallows its own exceptions, so a missing or failing native library
            // leaves that vendor uninitialized without stopping the others.
            if ( !theIsInitialized )
            {
                //Uniview SDK Init
                if ( theSDKs[ 0 ] )
                {
                    try
                    {
                        UNNetSDKCS.NETDEV_Init( );
                        UNNetSDKCS.NETDEV_SetLogPath( LOG_BASEDIR );
                    }

                    catch ( Exception ) { }
                }

                //Fendator SDK Init
                if ( theSDKs[ 1 ] )
                {
                    try
                    {
                        CHCNetSDK.NET_DVR_Init( );

                        // Uses the same 2000 ms timeout and 2 retries as the X Security SDK below.
                        CHCNetSDK.NET_DVR_SetConnectTime( ( uint ) DeviceManager.CONNECTION_TIMEOUT_MS, ( uint ) DeviceManager.CONNECTION_RETRIES );

                        // Routes every Fendator alarm message to _FendatorEventCallback, which finds
                        // the target device by its login id.
                        CHCNetSDK.NET_DVR_SetDVRMessageCallBack_V30( FendatorEventCallback, IntPtr.Zero );
                        CHCNetSDK.NET_DVR_SetLogToFile( 3, LOG_BASEDIR, 1 );
                    }

                    catch ( Exception ) { }
                }

                //X Security SDK Init
                if ( theSDKs[ 2 ] )
                {
                    try
                    {
                        DHClient.DHInit( ( fDisConnect ) null, IntPtr.Zero );
                        DHClient.DHSetConnectTime( CONNECTION_TIMEOUT_MS, CONNECTION_RETRIES );
                        DHClient.DHSetDVRMessCallBack( XSecurityEventCallback, IntPtr.Zero );
                    }

                    catch ( Exception ) { }
                }

                //T-SASM SDK Init
                if ( theSDKs[ 5 ] )
                {
                    try
                    {
                        SASMSDKCS.NET_SDK_Init( );
                        SASMSDKCS.NET_SDK_SetNat2Addr( FendatorSmart.FendatorSmartDevice.DEF_P2P_SERVER_NAT2, 7968 );
                        SASMSDKCS.NET_SDK_SetLogToFile( true, LOG_BASEDIR, false, 5 );
                    }

                    catch ( Exception ) { }
                }

                //Initialize device manager.
                devices = new ConcurrentDictionary< string, Device >( );

                // The dictionary is created only on the first call, so devices registered with
                // ManageDevice survive later Init calls.
                theIsInitialized = true;
            }
        }

        /// <summary>
        /// Builds an Ezviz device and connects it with the key and secret. The device is returned
        /// whatever the connection outcome, so callers must check its status.
        /// </summary>
        public static Device Login( string anAppKey, string aSecretKey )
        {
            Ezviz.EzvizDevice aDevice = new Ezviz.EzvizDevice();
            aDevice.Connect(anAppKey, aSecretKey);

            return aDevice;
        }

        /// <summary>
        /// Returns true only when both keys are non-empty, the OpenSDK library initializes with a
        /// zero return code, and the native local-config call succeeds. Any exception along the way
        /// leaves the result false.
        /// </summary>
        public static bool LoginToHCP2PProxy( string anAppKey, string aSecretKey )
        {
            bool result = false;

            if ( !String.IsNullOrEmpty( anAppKey ) && !String.IsNullOrEmpty( aSecretKey ) )
            {
                try
                {
                    if ( MelraRia.MelraRia.OpenSDK_InitLib( Ezviz.EzvizDevice.AUTH_ADDRESS, Ezviz.EzvizDevice.PLATFORM_ADDRESS, anAppKey ) == 0 )
                    {
                        // The token request runs on the thread pool. If the request fails, or the
                        // token cannot be read from the JSON, the lambda returns an empty string,
                        // as it does when no answer comes within WAIT_TIMEOUT.
                        Task< string > token_task = Task.Run( async ( ) =>
                        {
                            //Payload to use
                            string aResponseBody = String.Empty;
                            string aTokenUrl = String.Format( "{0}/api/lapp/trust/token/get?appKey={1}&appSecret={2}", Fendator.FendatorDevice.PLATFORM_ADDRESS, anAppKey, aSecretKey );

                            try
                            {
                                // creating an instance of HTTPClient class.
                                using HttpClient client = new HttpClient( );
                                using HttpResponseMessage response = await client.GetAsync( aTokenUrl );
                                response.EnsureSuccessStatusCode( );

                                aResponseBody = await response.Content.ReadAsStringAsync( );
                                EntrustedDeviceServerResponseRootObject ezvizRootObj = JsonConvert.DeserializeObject< EntrustedDeviceServerResponseRootObject >( aResponseBody );
                                // On success the body variable is overwritten with just the access
                                // token.
                                aResponseBody = ezvizRootObj.Data.AccessToken;
                            }

                            catch ( Exception )
                            { aResponseBody = String.Empty; }

                            return aResponseBody;
                        } );

                        bool aTokenReady = token_task.Wait(WAIT_TIMEOUT);

                        CHCNetSDK.NET_SDK_P2P_SERVER_2B byP2PCfg = new CHCNetSDK.NET_SDK_P2P_SERVER_2B();
                        byP2PCfg.pAppID = anAppKey;
                        byP2PCfg.byPlatformType = 1;
                        byP2PCfg.pAuthAddr = Fendator.FendatorDevice.AUTH_ADDRESS;
                        byP2PCfg.pPlatformAddr = Fendator.FendatorDevice.PLATFORM_ADDRESS;
                        byP2PCfg.pToken = aTokenReady ? token_task.Result : String.Empty;

                        // The native call takes a pointer, so the struct is copied into unmanaged
                        // memory of its marshalled size. The catch below swallows exceptions from
                        // the call, so the buffer is freed whether or not the call throws.
                        IntPtr ptrP2PCfg = Marshal.AllocHGlobal( Marshal.SizeOf( byP2PCfg ) );
                        Marshal.StructureToPtr( byP2PCfg, ptrP2PCfg, false );

                        try
                        {
                            result = CHCNetSDK.NET_DVR_SetSDKLocalCfg( CHCNetSDK.NET_SDK_LOCAL_CFG_TYPE.NET_SDK_LOCAL_CFG_TYPE_P2P_SERVER_2B, ptrP2PCfg );
                        }

                        catch ( Exception )
                        { }

                        Marshal.FreeHGlobal( ptrP2PCfg );
                    }
                }

                catch ( Exception )
                { }
            }

            return result;
        }

        public static bool LogoutFromHCP2PProxy( )
        {
            // The result of the cancel request is ignored, and the method reports true regardless.
            CHCNetSDK.NET_DVR_SetSDKLocalCfg( CHCNetSDK.NET_SDK_LOCAL_CFG_TYPE.NET_SDK_LOCAL_CFG_TYPE_P2P_SERVER_CANCEL, (IntPtr) 0 );
            return true;
        }

        /// <summary>
        /// Creates a device that auto-identifies vendor.
        /// </summary>
        /// <param name="address">IP address of the device.</param>
        /// <param name="port">Port of the device.</param>
        /// <param name="user">Username to login into device.</param>
        /// <param name="password">Password to login into device.</param>
        /// <param name="rtspPort">RTSP port of the device.</param>
        /// <returns>New device of the detected brand.</returns>
        public static Device CreateDevice( string address, int port, string user, string password, int rtspPort )
        {
            // Starts as a placeholder. It is overwritten by each completed probe and replaced by a
            // fresh UnknownDevice when no probe succeeds.
            Device result = new UnknownDevice( address, port, user, password, rtspPort );

            // One task is created for each enabled flag among indexes 0, 1, 2, 4 and 5. Each task
            // constructs that vendor's device and calls Connect, so all probes reach the address
            // at the same time.
            HashSet< Task< Device > > tasks = new HashSet< Task< Device > >();

            if ( theSDKs[ 0 ] )
            {
                //We create the task.
                Task< Device > task = Task.Run( ( ) =>
                {
                    Uniview.UniviewDevice device = new Uniview.UniviewDevice( address, port, user, password, rtspPort );
                    device.Connect();
                    return (Device) device;
                } );

                tasks.Add( task );
            }

            if ( theSDKs[ 1 ] )
            {
                //We create a new task.
                Task< Device > task2 = Task.Run( ( ) =>
                {
                    DeviceLib.Fendator.FendatorDevice device = new Fendator.FendatorDevice( address, port, user, password, rtspPort);
                    device.Connect();
                    return (Device) device;
                } );

                tasks.Add( task2 );
            }

            if ( theSDKs[ 2 ] )
            {
                //We create a new task.
                Task< Device > task3 = Task.Run( ( ) =>
                {
                    XSecurity.XSecurityDevice device = new XSecurity.XSecurityDevice( address, port, user, password, rtspPort );
                    device.Connect();
                    return (Device) device;
                } );

                tasks.Add( task3 );
            }

            if ( theSDKs[ 4 ] )
            {
                //We create a new task.
                Task< Device > task4 = Task.Run( ( ) =>
                {
                    Britelio.BritelioDevice device = new Britelio.BritelioDevice( address, port, user, password, rtspPort );
                    device.Connect();
                    return (Device) device;
                } );

                tasks.Add( task4 );
            }

            if ( theSDKs[ 5 ] )
            {
                //We create a new task.
                Task< Device > task6 = Task.Run( ( ) =>
                {
                    FendatorSmart.FendatorSmartDevice device = new FendatorSmart.FendatorSmartDevice(address, port, user, password, rtspPort);
                    device.Connect( );
                    return (Device) device;
                } );

                tasks.Add( task6 );
            }

            // The first task to finish with a status other than offline or unknown wins, and the
            // loop stops without waiting for the rest. Example: Uniview and Fendator are enabled;
            // Uniview finishes first as DEVICE_OFFLINE and is dropped, then Fendator finishes
            // connected and is returned. If both come back offline, the set empties.
            while ( tasks.Count != 0 )
            {
                //We wait until any of the tasks concludes.
                Task< Device > completed = Task.WhenAny( tasks ).Result;

                // A probe whose Connect threw is dropped like an offline one.
                if ( completed.IsFaulted )
                {
                    tasks.Remove( completed );
                    continue;
                }

                //The device created by the first completed task.
                result = completed.Result;

                // if we finished with an unautheticated or unknown, we remove and wait for other options.
                if ( result.Status == Device.DeviceStatus.DEVICE_OFFLINE ||
                     result.Status == Device.DeviceStatus.UNKNOWN_DEVICE )
                {
                    tasks.Remove( completed );
                }

                //If we finished with a valid device connection or we have no tasks left. we return.
                if ( result.Status != Device.DeviceStatus.DEVICE_OFFLINE && result.Status != Device.DeviceStatus.UNKNOWN_DEVICE )
                { break; }
            }

            // The probes still in the set besides the winner are logged out once they finish, so
            // no other vendor keeps a session to the address.
            foreach ( Task< Device > aProbe in tasks )
            {
                Device aWinner = result;
                aProbe.ContinueWith( t => { if ( t.Status == TaskStatus.RanToCompletion && t.Result != aWinner ) t.Result.Disconnect( ); } );
            }

            // A winning task is never removed from the set, so the set is empty exactly when every
            // probe failed. In that case a fresh UnknownDevice replaces the last failed probe.
            if ( tasks.Count == 0 )
            { result = new UnknownDevice( address, port, user, password, rtspPort ); }

            return result;
        }

        /// <summary>
        /// Manage a device in this app.
        /// </summary>
        /// <param name="device">Device tobe managed.</param>
        public static void ManageDevice( Device device )
        {
            // The indexer adds or replaces, so a second device with the same key takes over the
            // slot and its alarm events.
            devices[ device.GetKey( ) ] = device;
        }

        /// <summary>
        /// Delete a managed device.
        /// </summary>
        /// <param name="device">Device to be deleted.</param>
        public static void DeleteDevice( Device device )
        {
            // A null device is ignored. The cast selects the IDictionary Remove, which returns
            // false for an absent key. The device is disconnected even if it was never registered.
            if ( device != null )
            {
                try
                { ( (IDictionary< string, Device >) devices ).Remove( device.GetKey( ) ); }

                catch ( Exception )
                { }

                device.Disconnect( );
            }
        }

        /// <summary>
        /// Gets a managed device from its key.
        /// </summary>
        /// <param name="key">Key to search a device.</param>
        /// <returns>Device with the given key or null.</returns>
        public static Device GetDevice( string key )
        {
            Device result = null;

            devices.TryGetValue( key, out result );

            return result;
        }

        public static void Uninitialize( )
        {
            // Cleans up every SDK regardless of which flags Init received, each in its own
            // fire-and-forget task. The method returns before any cleanup finishes and leaves the
            // registered devices unchanged; a later Init initializes the SDKs again.
            theIsInitialized = false;
            Task.Run( ( ) =>
            {
                DHClient.DHCleanup( );
            } );

            Task.Run( ( ) =>
            {
                return CHCNetSDK.NET_DVR_Cleanup( );
            } );

            Task.Run( ( ) =>
            {
                return UNNetSDKCS.NETDEV_Cleanup( );
            } );

            Task.Run( ( ) =>
            {
                return XOSDKCS.ShutdownSDK( );
            } );

            Task.Run( ( ) =>
            {
                return SASMSDKCS.NET_SDK_Cleanup( );
            } );

            Task.Run( ( ) =>
            {
                MelraRia.MelraRia.OpenSDK_Logout( );
                MelraRia.MelraRia.OpenSDK_FiniLib( );
            } );
        }

        /// <summary>
        /// Fendator device callback functions.
        /// </summary>
        private static void _FendatorEventCallback( Int32 lCommand, ref CHCNetSDK.NET_DVR_ALARMER pAlarmer, IntPtr pAlarmInfo, UInt32 dwBufLen, IntPtr pUser )
        {
            // The key combines the vendor with the native login id from the alarm header. Events
            // for any login that is not registered through ManageDevice are dropped.
            string aKey = Device.CalculateKey( DeviceVendor.FENDATOR, pAlarmer.lUserID );
            Device aDevice;

            if ( devices.TryGetValue( aKey, out aDevice ) )
            { aDevice.FendatorEventCallback( lCommand, pAlarmInfo, dwBufLen ); }
        }

        /// <summary>
        /// X Security device callback functions.
        /// </summary>
        private static bool _XSecurityEventCallback( int lCommand, int lLoginID, IntPtr pBuf, uint dwBufLen, IntPtr pchDVRIP, int nDVRPort, uint dwUser )
        {
            // Performs the same lookup as the Fendator callback, keyed on the X Security login id,
            // and returns true whether or not a device was found.
            string aKey = Device.CalculateKey( DeviceVendor.XSECURITY, lLoginID );
            Device aDevice;

            if ( devices.TryGetValue( aKey, out aDevice ) )
            { aDevice.XSecurityEventCallback( lCommand, pBuf, dwBufLen ); }

            return true;
        }

        #region Ezviz
        public static List<DeviceLib.Ezviz.EzvizDeviceInfo> GetEzvizDevices( Device theDevice )
        {
            // If the device is not an EzvizDevice, the cast throws inside the task, and Wait
            // rethrows that exception wrapped in an AggregateException. The caller blocks without
            // a timeout until the list is fetched.
            Task<List<DeviceLib.Ezviz.EzvizDeviceInfo>> aTask = Task.Run<List<DeviceLib.Ezviz.EzvizDeviceInfo>>(() => { 
                return ( ( Ezviz.EzvizDevice ) theDevice ).GetEzvizDevices(); 
            });
            aTask.Wait();

            return aTask.Result;
        }
        #endregion
    }
}
