/*
 * Implements ISDK by coordinating an API client factory, an optional firewall manager and a VPN
 * connection service around a single current user. The constructor sets up NLog logging, loads
 * these components and builds three shared (Publish().RefCount()) observables: a periodic
 * location-list refresh, position updates fed from an internal event, and account changes fed from
 * another event. Login and Logout replace the current user through SetCurrentUser, which pushes
 * the stored firewall settings at sign-in and raises the account event. Connect checks the
 * protocol and target server, sets the _isConnecting guard, and relays a replayed status stream
 * from the connection service while mirroring each status to the firewall manager; Disconnect and
 * Logout dispose that subscription. Position refreshes follow a Connected status, a Disconnect and
 * a Login while signed in, and each one cancels the lookup started by the previous refresh.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using VpnCommonFramework;
using VpnCommonFramework.Api;
using VpnCommonFramework.Api.WhitelabelVpn.Entities;
using VpnSDK.Public;
using VpnSDK.Public.Constants;
using VpnSDK.Public.Enums;
using VpnSDK.Public.Exceptions;
using VpnSDK.Public.Interfaces;
using VpnSDK.Public.Messages;
using VpnConnectivity;

namespace VpnClientSdk
{
    /// <summary>
    /// Internal ISDK implementation built from an IVpnBackend, which supplies the log file path,
    /// the available VPN types and the OpenVPN and RAS connection settings.
    /// </summary>
    internal class VpnSdkClient : ISDK
    {
        private readonly Logger logger;

        // VPN connection service
        // ------
        private readonly VpnConnectionService _vpnConnectionService;
        
        // Web vpn api
        // ------
        private readonly ApiClientFactory _webVpnService;

        // Firewall
        // ------
        private FirewallManager _firewallManager;

        // Configuration
        // ------
        private readonly IVpnBackend _config;
        
        // Cancelation
        // ------
        private CancellationTokenSource _connectCancellationTokenSource;

        /// <summary>
        /// Holds the active connection's subscription combined with its Replay connection, so a
        /// single Dispose ends both; cleared by Disconnect, Logout and the status stream's own
        /// error and completion handlers.
        /// </summary>
        private IDisposable _connectionDisposable;

        /// <summary>
        /// These two flags are stored even while signed out, so SetCurrentUser can push them to the
        /// firewall at sign-in; the property setters reach the firewall only while a user exists.
        /// </summary>
        private bool _allowOnlyVpnConnectivity;
        private bool _allowLanTraffic;

        // Connection boolean to prevent socket connection flood
        private volatile bool _isConnecting;
        
        // Update user location
        // ------
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Null means signed out; the change from null to a user is what triggers the firewall
        /// setup in SetCurrentUser.
        /// </summary>
        private IUser _user;
        
        // Events
        // ------
        private event Action<PositionInfoEventArgs> _onLocationPositionUpdateRequestedEvent;

        /// <summary>
        /// Backing event for WhenAccountInfoChanged; handlers are attached and detached through
        /// OnIUserUpdateRequest and OnIUserUpdateUnRequest.
        /// </summary>
        private event Action<IUser> _userUpdatedAction;

        private SourceList<ILocation> _locations;

        /// <summary>
        /// Latest replayed status stream created by Connect, so GetConnectionStatusStream callers
        /// also see statuses emitted earlier; null until the first Connect.
        /// </summary>
        private IConnectableObservable<ConnectionStatus> _connectionStatusSubject;
        
        /// <summary>
        /// The logger configuration is built first because the API, firewall and connection
        /// components each receive LogManager.Configuration when they are loaded.
        /// </summary>
        internal VpnSdkClient(IVpnBackend config)
        {
            // logger 
            logger = LogManager.GetLogger(StringTable.Get(0));
            
            // config
            _config = config;
            
            // Init the logger
            InitLogger(_config.GetLoggerFilePath());
            
            // SDK Version
            logger.Info(string.Format(StringTable.Get(28), Assembly.GetExecutingAssembly().GetName().Version));
            logger.Info(StringTable.Get(88));

            _webVpnService = ApiClientFactory.LoadConfiguration(LogManager.Configuration, config);

            try
            {
                // A firewall load failure is only logged; _firewallManager then stays null, and
                // every later use goes through ?. so the SDK keeps working without firewall
                // control.
                _firewallManager = FirewallManager.LoadConfiguration(LogManager.Configuration, _config);
            }
            catch (Exception exception)
            {
                logger.Error(exception, StringTable.Get(150));
            }

            // VPN connection configuration
            _vpnConnectionService = VpnConnectionService.GetInstance(LogManager.Configuration, config.GetOpenVpnConfiguration(), config.GetRasConfiguration());

            // Location list management
            // ------
            logger.Info(StringTable.Get(222));
            RegionsList = _webVpnService.RegionsList();
            // Publish().RefCount() below means the 20-minute location polling starts with the
            // first subscriber and stops when the last one unsubscribes, however many subscribers
            // share it.
            SetLocations(_webVpnService.SourceListOfLocations());
            // async init location list
            WhenLocationListChanged = RefreshLocationListMessageObservable()
                .Publish()
                .RefCount();

            // IUser location update configuration
            WhenUserLocationChanged = Observable.FromEvent<PositionInfoEventArgs>(OnLocationPositionUpdateRequest, OnLocationPositionUpdateUnRequest)
                .Publish()
                .RefCount();

            // User connection configuration
            WhenAccountInfoChanged = Observable.FromEvent<IUser>(OnIUserUpdateRequest, OnIUserUpdateUnRequest)
                .Publish()
                .RefCount();
            
            // Init API done
            logger.Info(StringTable.Get(288));
        }



        public IObservable<RefreshLocationListMessage> WhenLocationListChanged { get; internal set; }

        public IObservable<PositionInfoEventArgs> WhenUserLocationChanged { get; internal set; }

        public IObservable<IUser> WhenAccountInfoChanged { get; internal set; }

        public SourceList<ILocation> GetLocations()
        {
            return _locations;
        }

        internal void SetLocations(SourceList<ILocation> value)
        {
            _locations = value;
        }

        public SourceList<ILocation> RegionsList { get; internal set; }

        public IUser GetCurrentUser()
        {
            return _user;
        }

        /// <summary>
        /// Order matters: the firewall check and the change test compare against the previous
        /// _user, and the token carry-over reads it, so the assignment has to stay last.
        /// </summary>
        internal void SetCurrentUser(IUser value)
        {
            // Apply the firewall settings when a user signs in
            if (value != null && _user == null && _firewallManager != null)
            {
                // Runs only at sign-in (previous user null, new user non-null), replaying flags
                // that may have been set while signed out; the block setting receives the only-VPN
                // flag.
                _firewallManager.SetHeaders();
                _firewallManager.SetBlockLanTraffic(_allowOnlyVpnConnectivity);
                _firewallManager.SetAllowLanTraffic(_allowLanTraffic);
            }

            // Send the updated user to the interface connected to the SDK 
            if (value != null && !value.Equals(_user))
            {
                // Raised only for a non-null user that is not Equal to the current one, so signing
                // out (null) notifies nobody.
                _userUpdatedAction?.Invoke(value);
            }

            // If the new user has no token, keep the previous user's token and photo
            if (value is LocationUser newUser)
            {
                // Example: a refreshed LocationUser that arrives with an empty access token takes
                // the token and profile photo of the LocationUser it replaces; if the old user is
                // not a LocationUser, nothing is copied.
                if (_user is LocationUser oldUser && string.IsNullOrEmpty(newUser.GetAccessToken()))
                {
                    newUser.SetAccessToken(oldUser.GetAccessToken());
                    newUser.SetProfilPhotoUri(oldUser.GetProfilPhotoUri());
                }
            }

            _user = value;
        }


        public IConnectableObservable<ConnectionStatus> GetConnectionStatusStream()
        {
            return _connectionStatusSubject;
        }
        internal void SetConnectionStatusStream(IConnectableObservable<ConnectionStatus> connectionStatusSubject)
        {
            _connectionStatusSubject = connectionStatusSubject;
        }

        /// <summary>
        /// While signed out only the field changes; the firewall picks the value up at the next
        /// sign-in.
        /// </summary>
        public bool AllowOnlyVPNConnectivity
        {
            get => _allowOnlyVpnConnectivity;
            set
            {
                _allowOnlyVpnConnectivity = value;
                if (GetCurrentUser() != null)
                {
                    _firewallManager?.SetBlockLanTraffic(value);
                }
            }
        }
        /// <summary>
        /// Queried from the connection service on every read, not cached.
        /// </summary>
        public bool TapDriverInstalled => _vpnConnectionService.HasTapDevice();

        public bool AllowLANTraffic
        {
            get => _allowLanTraffic;
            set
            {
                _allowLanTraffic = value;
                if (GetCurrentUser() != null)
                {
                    _firewallManager?.SetAllowLanTraffic(value);
                }
            }
        }


        /// <summary>
        /// Cold observable: nothing runs until subscription, and each subscription authenticates
        /// again. On success it emits Authenticating, then Authenticated, then completes.
        /// </summary>
        public IObservable<AuthenticationStatus> Login(string username, string password)
        {
            return Observable.Create<AuthenticationStatus>(async observer =>
            {
                observer.OnNext(AuthenticationStatus.Authenticating);
                try
                {
                    // If a user is already logged in, refresh the position first
                    if (GetCurrentUser() != null)
                    {
                        // A failed position refresh is only logged as a warning, so it cannot
                        // block the new authentication.
                        try
                        {
                            await RefreshUserLocation();
                        }
                        catch (Exception e)
                        {
                            logger.Warn(e, StringTable.Get(1492));
                        }
                    }

                    // SetCurrentUser runs before Authenticated is emitted, so
                    // WhenAccountInfoChanged subscribers are notified before the caller sees
                    // success.
                    SetCurrentUser(await _webVpnService.AuthenticateWithPassword(username, password));
                    observer.OnNext(AuthenticationStatus.Authenticated);
                    logger.Info(StringTable.Get(1596));
                    observer.OnCompleted();
                }
                catch (Exception e)
                {
                    if (e is ApiNoContentException || e is ApiInvalidResponseException)
                    {
                        observer.OnError(new VpnSDKAPIException(StringTable.Get(1656), e));
                    }
                    logger.Error(e, StringTable.Get(1734));
                    observer.OnError(new VpnSDKAuthenticationException(StringTable.Get(1822), e));
                }
                // All work happened in the async body, so there is nothing to dispose;
                // unsubscribing does not stop an authentication already in progress.
                return System.Reactive.Disposables.Disposable.Empty;
            });
        }

        /// <summary>
        /// Clears the user first (which raises no account event), then ends any active connection
        /// subscription and signs the firewall manager out.
        /// </summary>
        public IObservable<AuthenticationStatus> Logout()
        {
            return Observable.Create<AuthenticationStatus>(observer =>
            {
                SetCurrentUser(null);
                observer.OnNext(AuthenticationStatus.NotAuthenticated);
                
                if (_connectionDisposable != null)
                {
                    _connectionDisposable?.Dispose();
                    _connectionDisposable = null;
                }
                _firewallManager?.SignOut();

                logger.Info(StringTable.Get(1252));
                observer.OnCompleted();
                return System.Reactive.Disposables.Disposable.Empty;
            });
        }

        /// <summary>
        /// The checks run when Connect is called, not at subscription: an unsupported protocol
        /// throws directly, while a missing server or an attempt already in progress come back as
        /// failing observables.
        /// </summary>
        public IObservable<ConnectionStatus> Connect(ILocation location, IConnectionConfiguration config)
        {
            // Example: a connection type that is absent from the dictionary, or mapped to false,
            // throws VpnSDKUnsupportedProtocolException before any server lookup.
            if (!GetAvailableVpnTypes().ContainsKey(config.ConnectionType) || !GetAvailableVpnTypes()[config.ConnectionType])
            {
                throw new VpnSDKUnsupportedProtocolException(string.Format(StringTable.Get(336), config.ConnectionType));
            }

            var serverToConnect = _webVpnService.ServerToConnect(location, config);

            if (serverToConnect == null)
            {
                logger.Fatal(StringTable.Get(382));
                return Observable.Throw<ConnectionStatus>(new VpnSDKNullLocationException(StringTable.Get(382)));
            }

            // _isConnecting is reset only in the Finally of the status stream below, so a second
            // Connect before that stream ends or is disposed is refused.
            if (_isConnecting)
            {
                return Observable.Throw<ConnectionStatus>(new VpnSDKConnectionException("A connection is already in progress"));
            }
            _isConnecting = true;
            // A new token source for each attempt; CancelConnectionProcess cancels it and the
            // Finally below disposes and clears it.
            _connectCancellationTokenSource = new CancellationTokenSource();
            // Send the positionInfo
            //---------------
            _firewallManager?.SetConnectionStatus(VpnSDK.Public.Enums.ConnectionStatus.Connecting, serverToConnect);

            return Observable.Create<ConnectionStatus>(observer =>
            {
                // DistinctUntilChanged drops repeated statuses; Replay buffers them so subscribers
                // arriving later through GetConnectionStatusStream get the whole sequence.
                var connectionStatusStream = _vpnConnectionService.Connect(serverToConnect, _connectCancellationTokenSource, GetCurrentUser())
                    .DistinctUntilChanged()
                    .Replay();
                SetConnectionStatusStream(connectionStatusStream);
                // Connecting the Replay starts the underlying connection stream immediately,
                // independent of the subscription below.
                var connection = connectionStatusStream.Connect();
                _connectionDisposable = connectionStatusStream
                    .Finally(() =>
                    {
                        _isConnecting = false;
                        _connectCancellationTokenSource.Dispose();
                        _connectCancellationTokenSource = null;
                    })
                    .Subscribe(async status =>
                        {
                            observer.OnNext(status);
                            // Send the positionInfo
                            //---------------
                            _firewallManager?.SetConnectionStatus(status, serverToConnect);
                            //---------------
                            if (status == VpnSDK.Public.Enums.ConnectionStatus.Connected)
                            {
                                // After Connected, the reported position uses the server's place
                                // data combined with the public IP looked up through the tunnel.
                                await RefreshUserLocation(serverToConnect.Location);
                            }
                        },
                        exception =>
                        {
                            _connectionDisposable?.Dispose();
                            _connectionDisposable = null;
                            _firewallManager?.SetConnectionStatus(VpnSDK.Public.Enums.ConnectionStatus.Failed, serverToConnect);

                            // SDK exceptions pass through unchanged; anything else is wrapped in
                            // VpnSDKConnectionException with the original kept as the inner
                            // exception.
                            if (exception is VpnSDKBaseException)
                            {
                                observer.OnError(exception);
                            }
                            else
                            {
                                observer.OnError(new VpnSDKConnectionException(StringTable.Get(1860), exception));
                            }
                        },
                        () =>
                        {
                            _connectionDisposable?.Dispose();
                            _connectionDisposable = null;
                            observer.OnCompleted();
                        }
                    );
                // Combining the subscription with the Replay connection lets Disconnect or Logout
                // end both with one Dispose.
                _connectionDisposable = new System.Reactive.Disposables.CompositeDisposable(_connectionDisposable, connection);

                // Disposing what the caller gets back does nothing; the connection's lifetime is
                // handled through _connectionDisposable and the token source instead.
                return System.Reactive.Disposables.Disposable.Empty;
            });
        }

        public IObservable<bool> InstallTapDriver()
        {
            return _vpnConnectionService.ReinstallTapDriver();
        }

        /// <summary>
        /// Does nothing when no attempt is active or it is already cancelled; otherwise signals the
        /// token that was passed to the connection service.
        /// </summary>
        public void CancelConnectionProcess()
        {
            if (_connectCancellationTokenSource != null && !_connectCancellationTokenSource.IsCancellationRequested)
            {
                _connectCancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Read from the backend on every call; Connect calls it twice for its protocol check.
        /// </summary>
        public Dictionary<NetworkConnectionType, bool> GetAvailableVpnTypes()
        {
            return _config.GetAvailableVpnTypes();
        }

        /// <summary>
        /// Disposing the connection subscription runs the stream's Finally, which clears
        /// _isConnecting and the token source before the firewall is told the connection is down.
        /// </summary>
        public IObservable<ConnectionStatus> Disconnect()
        {
            return Observable.Create<ConnectionStatus>(async observer =>
            {
                observer.OnNext(VpnSDK.Public.Enums.ConnectionStatus.Disconnecting);
                
                _connectionDisposable?.Dispose();
                _connectionDisposable = null;

                _firewallManager?.SetConnectionStatus(VpnSDK.Public.Enums.ConnectionStatus.Disconnected, null);
                observer.OnNext(VpnSDK.Public.Enums.ConnectionStatus.Disconnected);
                observer.OnCompleted();
                // The refresh runs after OnCompleted, so callers see completion before the new
                // position arrives on WhenUserLocationChanged.
                await RefreshUserLocation();
                return System.Reactive.Disposables.Disposable.Empty;
            });
        }

        // Utils
        // ------

        internal virtual void OnPositionChanged(PositionInfoEventArgs args)
        {
            // Raises the event behind WhenUserLocationChanged; with no subscriber attached the ?.
            // call does nothing.
            _onLocationPositionUpdateRequestedEvent?.Invoke(args);
        }

        /// <summary>
        /// Announces Updating, then looks up the public IP and its geolocation. With a location
        /// argument its place data is combined with the looked-up IP; without one, the lookup's own
        /// place data is used. A null lookup result produces no Updated event.
        /// </summary>
        private async Task RefreshUserLocation(VpnCommonFramework.Location location = null)
        {
             OnPositionChanged(new PositionInfoEventArgs
            {
                Status = PositionInfoStatus.Updating
            });

            // An earlier lookup still running is signalled to stop before a new token source is
            // created, so overlapping refreshes from Connect, Disconnect and Login do not share a
            // token.
            if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Cancel();
            }
            _cancellationTokenSource = new CancellationTokenSource();
            var entityIpGeoEntity = await _webVpnService.GetPublicIP(_cancellationTokenSource.Token);
            if (entityIpGeoEntity != null)
            {
                // If the returned text is not a valid address, TryParse leaves ip null and the
                // event carries no IPAddress.
                IPAddress.TryParse(entityIpGeoEntity.ip, out var ip);
                if (location != null)
                {
                    OnPositionChanged(new PositionInfoEventArgs
                    {
                        Status = PositionInfoStatus.Updated,
                        City = location.City,
                        Country = location.Country,
                        CountryCode = location.CountryCode,
                        Longitude = location.Longitude,
                        Latitude = location.Latitude,
                        IPAddress = ip
                    });
                }
                else
                {
                    OnPositionChanged(new PositionInfoEventArgs
                    {
                        Status = PositionInfoStatus.Updated,
                        City = entityIpGeoEntity.Location.City,
                        Country = entityIpGeoEntity.Location.Country,
                        CountryCode = entityIpGeoEntity.Location.CountryCode,
                        Longitude = entityIpGeoEntity.Location.Longitude,
                        Latitude = entityIpGeoEntity.Location.Latitude,
                        IPAddress = ip
                    });
                }
            }
        }

        /// <summary>
        /// Each subscription first reports an Error message when no user is signed in, then polls
        /// immediately (StartWith(0)) and every 20 minutes. Every tick emits Refreshing followed by
        /// Refreshed or Error; the stream never completes on its own.
        /// </summary>
        private IObservable<RefreshLocationListMessage> RefreshLocationListMessageObservable()
        {
            return Observable.Create<RefreshLocationListMessage>(observer =>
            {
                if (GetCurrentUser() == null)
                {
                    logger.Error(StringTable.Get(1306));
                    observer.OnNext(new RefreshLocationListMessage(RefreshLocationListStatus.Error, new VpnSDKNotAuthorizedException(StringTable.Get(1434))));
                }
            
                return Observable.Interval(TimeSpan.FromMinutes(20)).StartWith(0L)
                    .Subscribe(async tick =>
                        {
                            try
                            {
                                observer.OnNext(new RefreshLocationListMessage(RefreshLocationListStatus.Refreshing));
                                await _webVpnService.LocationsListUpdate();
                                observer.OnNext(new RefreshLocationListMessage(RefreshLocationListStatus.Refreshed));
                            }
                            catch (VpnSDKOAuthException e)
                            {
                                // OAuth failures are forwarded as they are; any other failure is
                                // wrapped in VpnSDKFetchLocationsException with the cause kept.
                                logger.Error(e, StringTable.Get(1900));
                                observer.OnNext(new RefreshLocationListMessage(RefreshLocationListStatus.Error, e));
                            }
                            catch (Exception e)
                            {
                                logger.Error(e, StringTable.Get(1900));
                                observer.OnNext(new RefreshLocationListMessage(RefreshLocationListStatus.Error, new VpnSDKFetchLocationsException(StringTable.Get(2014), e)));
                            }
                        }
                    );
            });
        }

        /// <summary>
        /// Extends any existing NLog configuration instead of replacing it: a debugger target for
        /// Debug and above, plus, when a path is given, a JSON file target for Info and above.
        /// </summary>
        private void InitLogger(string loggerFilePath)
        {
            var config = LogManager.Configuration ?? new LoggingConfiguration();

            // debugger trace 
            // ---
            var debuggerTarget = new DebuggerTarget
            {
                Layout = StringTable.Get(442)
            };

            // File trace 
            // ---
            if (loggerFilePath != null)
            {
                // The log file is archived daily with at most two archives kept, and its header
                // includes the executing assembly's title.
                var fileTarget = new FileTarget
                {
                    FileName = loggerFilePath,
                    LineEnding = LineEndingMode.CRLF,
                    ArchiveEvery = FileArchivePeriod.Day,
                    Header = string.Format(StringTable.Get(648),
                        ((AssemblyTitleAttribute) Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute), false)).Title),
                    MaxArchiveFiles = 2,
                    Layout = new JsonLayout
                    {
                        Attributes =
                        {
                            new JsonAttribute(StringTable.Get(730), StringTable.Get(752)),
                            new JsonAttribute(StringTable.Get(846), StringTable.Get(860)),
                            new JsonAttribute(StringTable.Get(910), StringTable.Get(930)),
                            new JsonAttribute(StringTable.Get(982), StringTable.Get(1000)),
                            new JsonAttribute(StringTable.Get(1024), StringTable.Get(1046)),
                        }
                    }
                };
                config.AddTarget(StringTable.Get(1178), fileTarget);
                config.AddRule(LogLevel.Info, LogLevel.Fatal, fileTarget, StringTable.Get(1204));
            }

            // init debugger trace
            config.AddTarget(StringTable.Get(1226), debuggerTarget);
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, debuggerTarget, StringTable.Get(1204));

            // Assigning the configuration back makes NLog apply the new targets and rules to
            // existing loggers, including the one created in the constructor.
            LogManager.Configuration = config;
        }

        // Event subscriptions
        // ------
        private void OnLocationPositionUpdateRequest(Action<PositionInfoEventArgs> eventHandler)
        {
            // Add and remove handlers for Observable.FromEvent: with the RefCount wrapping, one
            // handler is attached for the first subscriber and removed after the last one leaves.
            _onLocationPositionUpdateRequestedEvent += eventHandler;
        }

        private void OnLocationPositionUpdateUnRequest(Action<PositionInfoEventArgs> eventHandler)
        {
            _onLocationPositionUpdateRequestedEvent -= eventHandler;
        }

        /// <summary>
        /// Same pattern for the account event raised by SetCurrentUser.
        /// </summary>
        private void OnIUserUpdateRequest(Action<IUser> eventHandler)
        {
            _userUpdatedAction += eventHandler;
        }

        private void OnIUserUpdateUnRequest(Action<IUser> eventHandler)
        {
            _userUpdatedAction -= eventHandler;
        }
    }
}
