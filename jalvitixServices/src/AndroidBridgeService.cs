/*
 * Receives JSON text from the web page, turns it into an ActionPayload and dispatches on its
 * Action string. Actions cover VPN start and stop, Xray core status and download, network details,
 * window commands and fixed Android replies. Each result goes back to the page as an anonymous
 * object through the IWebViewMessenger stored by SetMessenger. Several cases stop before doing any
 * work while no messenger is set, and the rest skip their reply through null-conditional calls.
 * The two injected services are shared by every action, and window requests are raised as events
 * for the hosting page to carry out.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using System.Net;
using System.Net.WebSockets;
using System.Threading.Tasks;
using jalvitix.Core.Models;
using jalvitix.Services;
using jalvitix.Core;

namespace jalvitix.Services
{
    /// <summary>
    /// Bridge C# para Android.
    /// Traduz os actions do Windows para equivalentes Android.
    /// </summary>
    public partial class AndroidBridgeService
    {
        /// <summary>
        /// Starts Xray from either a config JSON or a raw link and stops it; IsXrayRunning and
        /// IsConnected are read right after a start to build the reply.
        /// </summary>
        private readonly VpnService _vpnService;
        /// <summary>
        /// Supplies local core status, the latest release and its download, and ActiveDirectory,
        /// where the installed "xray" binary is checked after an install.
        /// </summary>
        private readonly XrayUpdateService _xrayUpdateService;
        /// <summary>
        /// Null until SetMessenger runs, and the constructor does not set it.
        /// </summary>
        private IWebViewMessenger? _messenger;

        // Tamanho mínimo válido para geoip.dat / geosite.dat
        // Files smaller than this are treated as corrupt/incomplete
        private const long MinGeoFileSize = 10 * 1024; // 10 KB

        /// <summary>Chamado quando o HTML solicita o modal de Compartilhar.</summary>
        public event Action<string>? ShareRequested;

        /// <summary>Aciona ação de janela nativa ('close', 'minimize', 'dragWindow', etc).</summary>
        public event Action<string>? WindowCommand;

        /// <summary>Chamado quando um VPN config é usado via 'test-vpn-config' (para o HomePage capturar).</summary>
        public event Action<string>? OnVpnConfigUsed;

        /// <summary>
        /// Stores both services without null checks and leaves the messenger unset, so SetMessenger
        /// must follow before any reply can reach the page.
        /// </summary>
        public AndroidBridgeService(VpnService vpnService, XrayUpdateService xrayUpdateService)
        {
            _vpnService = vpnService;
            _xrayUpdateService = xrayUpdateService;
        }

        /// <summary>
        /// Every reply in this class goes through the single messenger stored here; a later call
        /// replaces it for all following messages.
        /// </summary>
        public void SetMessenger(IWebViewMessenger messenger)
        {
            _messenger = messenger;
        }



        // ------------------------------------------------------------------
        // Message handling
        // ------------------------------------------------------------------

        public async void HandleMessage(string message)
        {
            // One try covers both deserialization and the whole dispatch, so malformed JSON or any
            // exception not caught inside a case becomes a system-error message; without a
            // messenger it is dropped. Being async void, the method returns to its caller at the
            // first incomplete await and cannot be awaited.
            try
            {
                var payload = JsonConvert.DeserializeObject<ActionPayload>(message);
                // The JSON literal null deserializes to null, so such a message produces no action
                // and no reply.
                if (payload != null)
                {
                    await HandleAction(payload);
                }
            }
            catch (Exception ex)
            {
                _messenger?.SendToWeb(new { type = "system-error", error = ex.Message });
            }
        }

        /// <summary>
        /// The switch compares Action with exact, case-sensitive strings, so "VPN-Connect" falls
        /// through to the default reply.
        /// </summary>
        private async Task HandleAction(ActionPayload payload)
        {
            switch (payload.Action)
            {
                // ----------------------------------------------------------
                // VPN Connect / Disconnect
                // ----------------------------------------------------------
                case "VPN":
                {
                    // Hands Type and Data to HandleVpnAction without checking the messenger first,
                    // unlike the cases below.
                    await HandleVpnAction(payload.Type, payload.Data);
                    break;
                }

                case "test-vpn-config":
                {
                    // Without a messenger the test returns before anything starts, so
                    // OnVpnConfigUsed is not raised either.
                    if (_messenger == null) break;

                    try
                    {
                        // JsonConfig is used only when ConfigJson is null; an empty ConfigJson of
                        // "" still wins, then fails the whitespace check below and gets the error
                        // reply.
                        var configJson = payload.ConfigJson ?? payload.JsonConfig;
                        if (string.IsNullOrWhiteSpace(configJson))
                        {
                            // The missing-config error uses the same vpn-cold-start type with
                            // isRunning false, so the page handles it on the same path as a start
                            // result.
                            _messenger.SendToWeb(new
                            {
                                type = "vpn-cold-start",
                                isRunning = false,
                                detail = JsonDetails.CreateError("Nenhum JSON Xray foi enviado pela interface.")
                            });
                            break;
                        }

                        // Notifica o HomePage para capturar o config para o botão Conectar
                        OnVpnConfigUsed?.Invoke(configJson);

                        // The config event fires before this call, so it is captured even when
                        // StartAsync throws and the catch below reports the error.
                        await _vpnService.StartAsync(configJson);
                        // IsXrayRunning is read right after StartAsync returns. A false value is
                        // reported as "Testando..." rather than as an error, so the page treats it
                        // as still pending.
                        bool running = _vpnService.IsXrayRunning;

                        // CreateReady is used for both outcomes: true gives "Xray respondeu no
                        // Android." and false gives "Testando...".
                        _messenger.SendToWeb(new
                        {
                            type = "vpn-cold-start",
                            isRunning = running,
                            detail = JsonDetails.CreateReady(running ? "Xray respondeu no Android." : "Testando...")
                        });
                    }
                    catch (Exception ex)
                    {
                        // A start failure during a test is reported as vpn-cold-start with
                        // isRunning false rather than as system-error, keeping it inside the test
                        // flow on the page.
                        _messenger.SendToWeb(new
                        {
                            type = "vpn-cold-start",
                            isRunning = false,
                            detail = JsonDetails.CreateError($"Erro ao testar Xray: {ex.Message}")
                        });
                    }
                    break;
                }

                case "vpn-connect":
                {
                    if (_messenger == null) break;
                    try
                    {
                        // The raw link is given to the same StartAsync used for config JSON; a
                        // null link becomes an empty string.
                        await _vpnService.StartAsync(payload.RawLink ?? "");
                        // IsConnected is read once, straight after the start returns: false yields
                        // status "Erro" through vpn-status-change, while a thrown exception goes
                        // out as system-error instead.
                        var ok = _vpnService.IsConnected;
                        _messenger.SendToWeb(new
                        {
                            type = "vpn-status-change",
                            connected = ok,
                            status = ok ? "Conectado" : "Erro",
                            detail = ok ? "Launcher ativo." : "Falha ao iniciar."
                        });
                    }
                    catch (Exception ex)
                    {
                        _messenger.SendToWeb(new
                        {
                            type = "system-error",
                            error = ex.Message
                        });
                    }
                    break;
                }

                case "vpn-disconnect":
                {
                    if (_messenger == null) break;
                    // No local try here: an exception from StopAsync reaches HandleMessage's catch
                    // as system-error, and the Desconectado status is not sent.
                    await _vpnService.StopAsync();
                    _messenger.SendToWeb(new
                    {
                        type = "vpn-status-change",
                        connected = false,
                        status = "Desconectado",
                        detail = "Launcher encerrado no Android."
                    });
                    break;
                }

                // ----------------------------------------------------------
                // CLI / Install / Download
                // ----------------------------------------------------------
                case "cli-status":
                {
                    if (_messenger == null) break;
                    try
                    {
                        // On success the reply carries installed, path and version; the failure
                        // reply below sends installed false, an empty path, no version field and a
                        // CreateError detail.
                        var status = await _xrayUpdateService.GetLocalStatusAsync();
                        _messenger.SendToWeb(new
                        {
                            type = "core-status",
                            installed = status.Installed,
                            path = status.LocalDirectory,
                            version = status.LocalVersion
                        });
                    }
                    catch (Exception ex)
                    {
                        _messenger.SendToWeb(new
                        {
                            type = "core-status",
                            installed = false,
                            path = "",
                            detail = JsonDetails.CreateError($"Falha ao ler CLI/core: {ex.Message}")
                        });
                    }
                    break;
                }

                // All four action names run the same sequence: fetch the latest release, download
                // it with progress, fetch geo files for its AppTag, then report status and a final
                // install check.
                case "install-jalvitix-cli":
                case "download-jalvitix-cli":
                case "install-xray":
                case "download-xray":
                {
                    if (_messenger == null) break;
                    try
                    {
                        // A 1% progress message goes out before the release lookup, so the page
                        // shows activity during that network call.
                        _messenger.SendToWeb(new { type = "download-progress", stage = "CLI Xray", percentage = 1, detail = "Buscando release upstream" });
                        // The same release object feeds DownloadAsync and, through AppTag, the
                        // geo-file step.
                        var coreRelease = await _xrayUpdateService.GetLatestReleaseAsync();

                        var downloadedPath = await _xrayUpdateService.DownloadAsync(
                            coreRelease,
                            new Progress<XrayUpdateService.DownloadProgressInfo>(progress =>
                            {
                                // Progress<T> runs this callback through the synchronization
                                // context captured when it was constructed, or on the thread pool
                                // when there is none; every report field is forwarded unchanged.
                                _messenger.SendToWeb(new
                                {
                                    type = "download-progress",
                                    stage = progress.Stage,
                                    percentage = progress.Percentage,
                                    downloadedBytes = progress.DownloadedBytes,
                                    totalBytes = progress.TotalBytes,
                                    bytesPerSecond = progress.BytesPerSecond,
                                    speedText = progress.SpeedText,
                                    etaText = progress.EtaText,
                                    detail = progress.Detail
                                });
                            })).ConfigureAwait(false);

                        // Download geo files bundled with the CLI package (v26.8.0.0+)
                        var geoPath = await DownloadGeoFilesAsync(coreRelease.AppTag).ConfigureAwait(false);

                        // Status is read again after the download and geo step so the reply
                        // reflects the newly written files.
                        var status = await _xrayUpdateService.GetLocalStatusAsync();
                        _messenger.SendToWeb(new
                        {
                            type = "core-status",
                            installed = status.Installed,
                            path = status.LocalDirectory,
                            version = status.LocalVersion
                        });
                        // Install success is judged separately by File.Exists on "xray" inside
                        // ActiveDirectory: present gives installed true with "Instalado com
                        // sucesso", absent gives false with "Falha na verificação".
                        _messenger.SendToWeb(new
                        {
                            type = "core-install-complete",
                            installed = File.Exists(Path.Combine(_xrayUpdateService.ActiveDirectory, "xray")),
                            detail = File.Exists(Path.Combine(_xrayUpdateService.ActiveDirectory, "xray"))
                                ? "Instalado com sucesso"
                                : "Falha na verificação"
                        });
                    }
                    catch (Exception ex)
                    {
                        // Only one inner level is added: a message "A" with an inner exception "B"
                        // becomes "A\nInner: B", and deeper inner exceptions are not included.
                        var errorMsg = ex.InnerException != null ? $"{ex.Message}\nInner: {ex.InnerException.Message}" : ex.Message;
                        _messenger.SendToWeb(new { type = "system-error", error = errorMsg });
                    }
                    break;
                }

                // ----------------------------------------------------------
                // Verificações e Configurações (Adaptado para Android)
                // Windows actions: check-cli / check-core → Android: check-core
                // Windows actions: check-webview2 / check-webview2-notify → checked at app start
                // Windows actions: check-battery / check-battery-notify → Android: check-battery
                // ----------------------------------------------------------
                case "check-core":
                // check-core and check-cli share one reply, which adds a detail naming the active
                // directory.
                case "check-cli":
                {
                    if (_messenger == null) break;
                    try
                    {
                        var status = await _xrayUpdateService.GetLocalStatusAsync();
                        _messenger.SendToWeb(new
                        {
                            type = "core-status",
                            installed = status.Installed,
                            path = status.LocalDirectory,
                            version = status.LocalVersion,
                            detail = $"Ativo em: {status.LocalDirectory}"
                        });
                    }
                    catch (Exception ex)
                    {
                        // Here the failure detail is the raw exception message, unlike cli-status,
                        // which wraps it with CreateError.
                        _messenger.SendToWeb(new { type = "core-status", installed = false, path = "", detail = ex.Message });
                    }
                    break;
                }

                // Both names reply with installed true without checking anything; only the message
                // type differs.
                case "check-webview2":
                case "check-webview2-notify":
                {
                    if (_messenger == null) break;
                    _messenger.SendToWeb(new
                    {
                        type = payload.Action == "check-webview2"
                            ? "system-dependency-status"
                            : "webview2-status",
                        installed = true,
                        detail = "Android WebView ativo."
                    });
                    break;
                }

                case "check-battery":
                case "check-battery-notify":
                {
                    if (_messenger == null) break;
                    // A constant reply with optimized true; no battery setting is queried.
                    _messenger.SendToWeb(new
                    {
                        type = "battery-status",
                        optimized = true,
                        detail = "Controle de bateria Android delegado ao sistema."
                    });
                    break;
                }


                // Always reports failure, and sends it only when a messenger is present.
                case "open-cli-folder":
                {
                    // Não suportado de forma fácil/segura no Android via FileExplorer geralmente.
                    _messenger?.SendToWeb(new { type = "cli-folder-opened", success = false, detail = "Use o gerenciador de arquivos Android." });
                    break;
                }

                // ----------------------------------------------------------
                // Window Controls
                // ----------------------------------------------------------
                case "close-window":
                {
                    // The window actions map onto shorter command strings: close-window gives
                    // "close", minimize-window gives "minimize", drag-window gives "drag", and
                    // close-to-tray keeps its name. No reply is sent to the page.
                    WindowCommand?.Invoke("close");
                    break;
                }

                case "close-to-tray":
                {
                    WindowCommand?.Invoke("close-to-tray");
                    break;
                }

                case "minimize-window":
                {
                    WindowCommand?.Invoke("minimize");
                    break;
                }

                case "drag-window":
                {
                    WindowCommand?.Invoke("drag");
                    break;
                }

                // ----------------------------------------------------------
                // User Agent / Modals
                // ----------------------------------------------------------
                case "get-user-agent":
                {
                    // Returns a fixed string rather than the WebView's real user agent.
                    _messenger?.SendToWeb(new { type = "user-agent-result", userAgent = "Android WebView (jalvitix)" });
                    break;
                }

                // Only echoes close-share-modal back to the page so the HTML closes its modal.
                case "close-share-modal":
                {
                    // Fechar explicitamente o modal no HTML caso seja acionado pelo botão de fechar interno da MainPage
                    _messenger?.SendToWeb(new { type = "close-share-modal" });
                    break;
                }


                // ----------------------------------------------------------
                // Rollback
                // Não implementado no Android – retorna mensagem informativa
                // ----------------------------------------------------------
                case "rollback-last-update":
                {
                    // Always reports rollback as unsupported and points to reinstalling.
                    _messenger?.SendToWeb(new
                    {
                        type = "rollback-result",
                        success = false,
                        detail = "Rollback não suportado no Android. Use Reinstalar."
                    });
                    break;
                }

                // ----------------------------------------------------------
                // Xray manual path (Android: não aplicável, core é extraído auto)
                // ----------------------------------------------------------
                case "select-xray-core":
                {
                    // Always replies success false, since the core path is not chosen by hand
                    // here.
                    _messenger?.SendToWeb(new
                    {
                        type = "xray-core-selected",
                        success = false,
                        detail = "Seleção manual não necessária no Android."
                    });
                    break;
                }

                // ----------------------------------------------------------
                // Share – abre modal no HTML (o fluxo de share é coordenado pela MainPage.xaml.cs)
                // ----------------------------------------------------------
                case "open-share-modal":
                {
                    // Only sends open-share-modal back to the page; this case raises no event.
                    _messenger?.SendToWeb(new { type = "open-share-modal" });
                    break;
                }

                // ----------------------------------------------------------
                // System Info
                // ----------------------------------------------------------
                case "get-netconfig-banner":
                // Both names build one reply, taking the connection type from Android's
                // ConnectivityManager and the addresses from .NET NetworkInterface data.
                case "get-network-info":
                {
                    // Android: detalhe do interface de rede (network operator)
                    try
                    {
                        // The as cast yields null if the service is not a ConnectivityManager; the
                        // capabilities then stay null and the type becomes "Offline".
                        var connectivityManager = Android.App.Application.Context.GetSystemService(Android.Content.Context.ConnectivityService) 
                            as Android.Net.ConnectivityManager;
                        // ActiveNetwork is null when there is no default network, which also
                        // leaves caps null.
                        var network = connectivityManager?.ActiveNetwork;
                        var caps = network != null 
                            ? connectivityManager?.GetNetworkCapabilities(network) 
                            : null;
                        bool hasVpn = caps?.HasTransport(Android.Net.TransportType.Vpn) == true;
                        bool hasWifi = caps?.HasTransport(Android.Net.TransportType.Wifi) == true;
                        bool hasCellular = caps?.HasTransport(Android.Net.TransportType.Cellular) == true;

                        // VPN is checked first, then WiFi, then cellular: a VPN running over WiFi
                        // reports "VPN", WiFi plus cellular reports "WiFi", and no transport
                        // reports "Offline".
                        string networkType = hasVpn ? "VPN" :
                            hasWifi ? "WiFi" :
                            hasCellular ? "Dados Móveis" : "Offline";

                        // The interface is the first non-loopback one that is up, in enumeration
                        // order, chosen independently of the Android active network above.
                        var nic = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                            .FirstOrDefault(n => n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                                              && n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up);

                        var ipProps = nic?.GetIPProperties();
                        // Only the first IPv4 unicast address is used; an interface with only IPv6
                        // addresses gives "N/A" for both ip and mask.
                        var ipAddr = ipProps?.UnicastAddresses
                            .FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);

                        string ip      = ipAddr?.Address.ToString() ?? "N/A";
                        // The mask is derived from the address's prefix length, and only when an
                        // IPv4 address was found.
                        string mask    = ipAddr != null ? SubnetMaskFromPrefix(ipAddr.PrefixLength) : "N/A";
                        string gateway = ipProps?.GatewayAddresses
                            .FirstOrDefault(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?
                            .Address.ToString() ?? "N/A";

                        // At most two IPv4 DNS servers are kept and joined with " / ": servers a,
                        // b and c give "a / b". A missing interface leaves an empty sequence, and
                        // the check below turns that into "N/A".
                        var dnsServers = ipProps?.DnsAddresses
                            .Where(d => d.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            .Select(d => d.ToString())
                            .Take(2) ?? Enumerable.Empty<string>();
                        string dnsText = string.Join(" / ", dnsServers);
                        if (string.IsNullOrEmpty(dnsText)) dnsText = "N/A";

                        // Falls back to the Android network's ToString when no interface matched,
                        // then to "N/A".
                        string interfaceName = nic?.Name ?? network?.ToString() ?? "N/A";

                        // Newtonsoft writes anonymous property names as declared, so the page
                        // receives the keys "interface_" and "type_"; localIp repeats ip.
                        _messenger?.SendToWeb(new
                        {
                            type = "network-info-result",
                            interface_ = interfaceName,
                            type_ = networkType,
                            ip = ip,
                            mask = mask,
                            gateway = gateway,
                            dns = dnsText,
                            localIp = ip
                        });
                    }
                    catch
                    {
                        // Any failure above yields this fixed reply, where localIp reads "Offline"
                        // while the other fields read "N/A".
                        _messenger?.SendToWeb(new
                        {
                            type = "network-info-result",
                            interface_ = "N/A",
                            type_ = "Offline",
                            ip = "N/A",
                            mask = "N/A",
                            gateway = "N/A",
                            dns = "N/A",
                            localIp = "Offline"
                        });
                    }
                    break;
                }

                // Geo files from the URLs the page sends: {"geoip": url, "geosite": url}
                case "download-assets":
                {
                    // payload.Data is passed through as-is; the URL object is read by the called
                    // method, and this case does not check the messenger.
                    await DownloadAssetsAndNotifyAsync(payload.Data);
                    break;
                }

                default:
                {
                    // Unknown actions are named back to the page as system-info, and only when a
                    // messenger is set.
                    _messenger?.SendToWeb(new
                    {
                        type = "system-info",
                        detail = $"Ação não suportada no Android: '{payload.Action}'"
                    });
                    break;
                }
            }
        }
    }
}
