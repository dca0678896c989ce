/*
 * Wraps VPN connections for a whitelabel SDK behind a single lazily created instance. The instance
 * holds OpenVPN and RAS settings and, when OpenVPN settings are given, a TAP driver manager.
 * Connect picks an OpenVPN or RAS connection from the server's connection type and relays its
 * progress as SDK statuses on an observable. It also forwards the connection's log messages to
 * NLog and, once connected, turns error events into Disconnected followed by an error. Disposing
 * the subscription unhooks the event streams, disconnects if still connected and disposes the
 * connection. ReinstallTapDriver uninstalls and reinstalls the TAP driver and reports the result
 * as one bool.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using NLog.Config;
using VpnCommonFramework;
using VpnCommonFramework.Logging;
using VpnCommonFramework.Vpn;
using VpnCommonFramework.Vpn.OpenVpn.Configuration;
using VpnCommonFramework.Vpn.OpenVpn.Connection;
using VpnCommonFramework.Vpn.OpenVpn.Drivers;
using VpnCommonFramework.Vpn.OpenVpn.src.Configuration;
using VpnCommonFramework.Vpn.Ras;
using VpnCommonFramework.Vpn.Ras.Configuration;
using VpnSDK.Public;
using VpnSDK.Public.Enums;
using VpnSDK.Public.Exceptions;
using VpnSDK.Public.Interfaces;
using OpenVpnConfiguration = VpnSDK.Public.OpenVpnConfiguration;
using RasConfiguration = VpnSDK.Public.RasConfiguration;
using ConnectionStatus = VpnSDK.Public.Enums.ConnectionStatus;

namespace VpnConnectivity;

/// <summary>
/// VpnSDK.Whitelabel profiles:
/// OpenVPN + OpenVPN Scramble
/// RAS: PPTP, L2TP, IKEv2, SSTP
/// </summary>
internal class VpnConnectionService
{
    /// <summary>
    /// Set by the first GetInstance call; every later call returns it unchanged.
    /// </summary>
    private static VpnConnectionService instance;
    private readonly NLog.Logger logger;
    private readonly OpenVpnConfiguration openVpnConfiguration;
    private readonly RasConfiguration rasConfiguration;
    /// <summary>
    /// Stays null when no OpenVPN configuration is given or when the TapManager constructor throws;
    /// ReinstallTapDriver then reports false.
    /// </summary>
    private TapManager tapManager;

    /// <summary>
    /// True when at least one network interface's description equals the configured TAP
    /// description; with no OpenVPN configuration the comparison is made against null.
    /// </summary>
    internal bool HasTapDevice()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => n.Description == openVpnConfiguration?.TapDeviceDescription) != null;
    }

    /// <summary>
    /// Arguments are used only on the first call; later calls ignore them, so logging and VPN
    /// settings cannot be changed once the instance exists.
    /// </summary>
    internal static VpnConnectionService GetInstance(LoggingConfiguration loggingConfiguration, OpenVpnConfiguration openVpnConfiguration, RasConfiguration rasConfiguration)
    {
        return instance ?? (instance = new VpnConnectionService(loggingConfiguration, openVpnConfiguration, rasConfiguration));
    }

    private VpnConnectionService(
        LoggingConfiguration loggingConfiguration,
        OpenVpnConfiguration openVpnConfiguration,
        RasConfiguration rasConfiguration
    )
    {
        logger = LogManager.GetLogger("VpnSDK.Whitelabel.Common");
        // Assigns the process-wide NLog configuration, so it affects every logger, not only the
        // one obtained above.
        LogManager.Configuration = loggingConfiguration;

        this.openVpnConfiguration = openVpnConfiguration;
        this.rasConfiguration = rasConfiguration;

        logger.Info("Starting vpn-sdk.");

        if (openVpnConfiguration != null)
        {
            // Chooses the driver folder from the OS version string: "10.0.19045.0" starts with
            // "10" and gives "10", while "6.3.9600.0" falls back to "6.1".
            var windowsVersionFolder = Environment.OSVersion.Version.ToString().StartsWith("10")
                ? "10"
                : "6.1";
            try
            {
                // Driver files are looked up under BaseDirectory/OpenVpnDirectory/<10 or 6.1>/<x64
                // or x86>, where tapinstall.exe and OemVista.inf are expected.
                tapManager = new TapManager(
                    Path.Combine(
                        AppDomain.CurrentDomain.BaseDirectory,
                        openVpnConfiguration.OpenVpnDirectory,
                        windowsVersionFolder,
                        Environment.Is64BitOperatingSystem ? "x64" : "x86"),
                    "tapinstall.exe",
                    "OemVista.inf",
                    openVpnConfiguration.TapDeviceName);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so construction still succeeds and RAS
                // connections remain available; only TAP reinstallation is lost.
                logger.Error(ex, "Unable to create NdisDeviceManager");
            }
        }
    }

    /// <summary>
    /// Returns a cold observable: each subscription builds and connects a new connection. The
    /// stream emits mapped progress statuses and stays open after a successful connect until an
    /// error event arrives or the subscription is disposed.
    /// </summary>
    internal IObservable<ConnectionStatus> Connect(
        Server server,
        CancellationTokenSource cancellationTokenSource,
        IUser user
    )
    {
        return Observable.Create<ConnectionStatus>(async observer =>
        {
            IVpnConnection vpnConnection = null;
            IDisposable errorSubscriber = null;
            IDisposable logsSubscriber = null;

            try
            {
                Progress<VpnConnectionStatus> progress;
                if (server.ConnectionType == ConnectionType.OpenVPN)
                {
                    var openVpnConfigurationBuilder = new OpenVpnConfigurationBuilder();
                    openVpnConfigurationBuilder.SetServer(server);

                    if (!string.IsNullOrEmpty(server.PresharedKey))
                    {
                        openVpnConfigurationBuilder.SetScrambleMode(OpenVpnScrambleMode.Obfuscate);
                    }

                    openVpnConfigurationBuilder.SetCredentials(new VpnUser
                    {
                        Username = user.VpnUsername, Password = user.VpnPassword
                    });
                    // Executable, configuration and certificate locations come from the service's
                    // OpenVPN settings, and LZO compression is always turned off.
                    openVpnConfigurationBuilder.SetOpenVpnDirectory(openVpnConfiguration.OpenVpnDirectory)
                        .SetOpenVpnFileName(openVpnConfiguration.OpenVpnExecutableFileName)
                        .SetCompLzo(OpenVpnCompLzoType.No)
                        .SetConfigurationDirectory(openVpnConfiguration.OpenVpnConfigDirectory)
                        .SetConfigurationFileName(openVpnConfiguration.OpenVpnConfigFileName)
                        .SetCertificateFileName(openVpnConfiguration.OpenVpnCertificateFileName);

                    vpnConnection = new OpenVpnConnection(openVpnConfigurationBuilder.GetResult());
                }
                else
                {
                    var rasConfigurationBuilder = new RasConfigurationBuilder();
                    rasConfigurationBuilder.SetConnectionName(rasConfiguration.RasDeviceDescription)
                        .SetServer(server)
                        .SetCredentials(new VpnUser
                        {
                            Username = user.VpnUsername,
                            Password = user.VpnPassword
                        });

                    // Each case rewrites the caller's Server object in place. SSTP and IKEv2 turn
                    // "sstp." into "sstpvpn." unless "sstpvpn." is already present, so
                    // "us1.sstp.host" becomes "us1.sstpvpn.host". PPTP and L2TP do the reverse, so
                    // reusing the same Server with another type flips the name back.
                    switch (server.ConnectionType)
                    {
                        case ConnectionType.SSTP:
                            if (!server.Hostname.Contains("sstpvpn."))
                            {
                                server.Hostname = server.Hostname.Replace("sstp.", "sstpvpn.");
                            }

                            rasConfigurationBuilder
                                .SetRasConnectionFlags(RasConnectionFlags.RequireMSChap2);
                            break;
                        case ConnectionType.IKEv2:
                            if (!server.Hostname.Contains("sstpvpn."))
                            {
                                server.Hostname = server.Hostname.Replace("sstp.", "sstpvpn.");
                            }

                            rasConfigurationBuilder
                                .SetRasConnectionFlags(RasConnectionFlags.RequireEap);
                            break;
                        case ConnectionType.PPTP:
                            server.Hostname = server.Hostname.Replace("sstpvpn.", "sstp.");
                            rasConfigurationBuilder
                                .SetRasConnectionFlags(RasConnectionFlags.RequireMSChap2);
                            break;
                        case ConnectionType.L2TP:
                            server.Hostname = server.Hostname.Replace("sstpvpn.", "sstp.");
                            rasConfigurationBuilder
                                .SetRasConnectionFlags(RasConnectionFlags.RequireMSChap2 |
                                                       RasConnectionFlags.UsePreshareKey);
                            break;
                        // Any other non-OpenVPN type throws here; the catch below reports it as
                        // Disconnected followed by the error.
                        default:
                            throw new VpnSDKUnsupportedProtocolException(
                                $"Protocol {server.ConnectionType} not supported");
                    }

                    vpnConnection = new RasConnectionFactory()
                        .Create(rasConfigurationBuilder.GetResult());
                }

                // Progress<T> raises ProgressChanged through the SynchronizationContext captured
                // here, or on the thread pool if there is none, so OnNext may run on another
                // thread.
                progress = new Progress<VpnConnectionStatus>();

                progress.ProgressChanged += delegate(object sender, VpnConnectionStatus vpnState)
                {
                    observer.OnNext(vpnState.MapToVpnSDK_ConnectionStatus());
                };

                // Log forwarding is subscribed before ConnectAsync so that messages produced while
                // connecting also reach NLog.
                var source = Observable
                    .FromEventPattern<LogMessageEventArgs>(
                        handler => vpnConnection.LogMessage += handler,
                        handler => vpnConnection.LogMessage -= handler);

                logsSubscriber = source
                    .Subscribe(args => { args.EventArgs.WriteLogsToNlogger(logger); });

                var isConnected = false;

                // Cancelling the token makes this throw OperationCanceledException, which the
                // catch turns into a Cancelled status rather than an error.
                await vpnConnection.ConnectAsync(progress, cancellationTokenSource.Token);
                isConnected = true;

                var vpnErrors =
                    Observable.FromEventPattern<ConnectionStatusEventArgs>(
                        handler => vpnConnection.Error += handler,
                        handler => vpnConnection.Error -= handler);

                // Each error event first emits Disconnected and then ends the stream with an
                // error. An exception carried by the event is wrapped in
                // VpnSDKConnectionTerminatedException with its message when connected; without
                // one, a generic terminated or connection exception is used.
                errorSubscriber = vpnErrors.Subscribe(
                    args =>
                    {
                        observer.OnNext(ConnectionStatus.Disconnected);

                        if (args.EventArgs.Exception != null)
                        {
                            if (isConnected)
                            {
                                observer.OnError(new VpnSDKConnectionTerminatedException(
                                    $"Vpn connection error: {args.EventArgs.Exception.Message}",
                                    args.EventArgs.Exception));
                            }
                            else
                            {
                                observer.OnError(args.EventArgs.Exception);
                            }
                        }
                        else
                        {
                            observer.OnError(isConnected
                                ? new VpnSDKConnectionTerminatedException(
                                    "Vpn connection terminated")
                                : new VpnSDKConnectionException(
                                    "Unable to establish vpn connection"));
                        }
                    });
            }
            catch (Exception exception)
            {
                // Cancellation ends the stream normally after Cancelled; any other failure emits
                // Disconnected and then passes the original exception to OnError.
                if (exception is OperationCanceledException)
                {
                    observer.OnNext(ConnectionStatus.Cancelled);
                    observer.OnCompleted();
                }
                else
                {
                    observer.OnNext(ConnectionStatus.Disconnected);
                    observer.OnError(exception);
                }
            }

            // The cleanup disposable is returned even after a failure, so a partly built
            // connection is still disposed. The lambda is async void, so Dispose returns before
            // the disconnect finishes.
            return Disposable.Create(async () =>
            {
                errorSubscriber?.Dispose();
                logsSubscriber?.Dispose();

                if (vpnConnection != null)
                {
                    // Only a connection whose status is Connected is disconnected first;
                    // connections in any other state are just disposed.
                    if (vpnConnection.Status == VpnConnectionStatus.Connected)
                    {
                        await vpnConnection.DisconnectAsync(null);
                    }

                    vpnConnection.Dispose();
                }
            });
        });
    }

    /// <summary>
    /// Emits exactly one bool and then completes: the result of Install, or false when there is no
    /// TAP manager. The result of Uninstall is not checked, and the method waits three seconds
    /// between uninstalling and installing.
    /// </summary>
    internal IObservable<bool> ReinstallTapDriver()
    {
        return Observable.Create<bool>(async observer =>
        {
            if (tapManager != null)
            {
                logger.Info("Installing Tap from ");
                tapManager.Uninstall();
                await Task.Delay(3000);
                logger.Info("Installing Tap");
                var installed = tapManager.Install();
                if (installed)
                {
                    logger.Info("Driver Installed successfuly");
                }
                else
                {
                    logger.Warn("Driver installation failed!");
                }

                observer.OnNext(installed);
                observer.OnCompleted();
            }
            else
            {
                // A missing manager gives the same false as a failed install; only the log tells
                // the two apart.
                logger.Warn("Tap Driver Manager is not initialized");
                observer.OnNext(false);
                observer.OnCompleted();
            }

            return Disposable.Empty;
        });
    }
}
