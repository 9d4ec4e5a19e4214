/*
 * Wraps every exchange with the receivers: HTTP calls to the JSON API and the XML autotimer page,
 * FTP transfers of the settings file and boot logos, and raw Telnet commands. One HttpClient per
 * instance carries all HTTP traffic. Some calls add a shorter cancellation token on top of the
 * client's 5 s limit. Every public method catches its own exceptions and reports failure as false,
 * null, an empty collection or an empty tuple, so callers must check results rather than catch.
 * Discovery runs QueryBoxInfoAsync over many addresses at once. Reading settings tries FTP and
 * then falls back to Telnet, while writing them runs Telnet "init 4", an FTP upload and Telnet
 * "init 3" in that order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using EnigmaSuite.Models;

namespace EnigmaSuite.Services
{
    /// <summary>
    /// Offers a process-wide Shared instance, but the constructor is public, so extra instances are
    /// possible and each one gets its own HttpClient and connection pool.
    /// </summary>
    public class EnigmaBoxService
    {
        /// <summary>
        /// Created the first time the type is used and reused by any caller that reaches for Shared
        /// instead of constructing its own.
        /// </summary>
        public static EnigmaBoxService Shared { get; } = new EnigmaBoxService();

        /// <summary>
        /// Reused for every HTTP request of this instance. Its 5 s Timeout caps each request,
        /// including reading the buffered body, even where no token is passed.
        /// </summary>
        private readonly HttpClient _http;

        public EnigmaBoxService()
        {
            // Lets the receiver answer with gzip or deflate bodies; they are decompressed before
            // the JSON or XML parsing sees them.
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };

            // Calls that pass their own 3 s or 4 s token are cut off at whichever limit comes
            // first.
            _http = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(5)
            };
        }

        // --- URL HELPERS ---

        public static string FormatUrl(string ip, int port, string pathAndQuery)
        {
            string baseAddr = (port == 80) ? $"http://{ip}" : $"http://{ip}:{port}";
            // Callers may pass the path with or without a leading slash; both forms produce the
            // same URL, and an empty path becomes "/".
            if (!pathAndQuery.StartsWith("/")) pathAndQuery = "/" + pathAndQuery;
            return baseAddr + pathAndQuery;
        }

        // --- BOX INFO PROBE ---

        public async Task<(bool IsValid, string Model, string Distro, List<TunerInfo> Tuners, string HddCapacity, string Uptime)> QueryBoxInfoAsync(string ip, int port = 80)
        {
            // Every failure, whether timeout, refused connection, body that is not JSON, or
            // GetString on a value that is not a string, lands in the empty catch and yields the
            // IsValid=false tuple.
            try
            {
                string apiUrl = FormatUrl(ip, port, "api/about");
                using var req = new HttpRequestMessage(HttpMethod.Get, apiUrl);
                // The 3 s token is shorter than the client's 5 s timeout, which keeps discovery
                // probes to silent addresses short.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3.0));
                using var resp = await _http.SendAsync(req, cts.Token);

                if (resp.IsSuccessStatusCode)
                {
                    string json = await resp.Content.ReadAsStringAsync(cts.Token);
                    using var doc = JsonDocument.Parse(json);
                    // A reply only counts as valid when it is JSON with an "info" object. A
                    // successful status with any other JSON shape still returns IsValid=false,
                    // which keeps unrelated web servers out of discovery.
                    if (doc.RootElement.TryGetProperty("info", out var infoElem))
                    {
                        // 1. Model & Distro
                        string model = infoElem.TryGetProperty("model", out var mEl) ? mEl.GetString() :
                                       infoElem.TryGetProperty("boxtype", out var bt) ? bt.GetString() : null;

                        // Prefers "friendlyimagedistro", then "imagedistro". If neither key
                        // exists, the literal "VTi" is used; a key holding JSON null gives an
                        // empty string.
                        string distro = infoElem.TryGetProperty("friendlyimagedistro", out var d) ? d.GetString() ?? "" :
                                        infoElem.TryGetProperty("imagedistro", out var id) ? id.GetString() ?? "" : "VTi";
                        string imgVer = infoElem.TryGetProperty("imagever", out var iv) ? iv.GetString() ?? "" : "";
                        // The image version is appended after a space only when non-blank, so
                        // distro "X" with imagever "1.2" becomes "X 1.2", and with no imagever
                        // stays "X".
                        string fullDistro = string.IsNullOrWhiteSpace(imgVer) ? distro : distro + " " + imgVer;

                        // 2. Uptime
                        string uptime = infoElem.TryGetProperty("uptime", out var ut) ? ut.GetString() : null;

                        // 3. Enigma2 HDD / CF Storage Detection
                        string hddInfo = null;
                        // Only the first disk in the "hdd" array is reported. hddInfo stays null
                        // unless that disk has a non-empty "free" value; an absent capacity just
                        // leaves that part of the text empty.
                        if (infoElem.TryGetProperty("hdd", out var hdds) && hdds.ValueKind == JsonValueKind.Array && hdds.GetArrayLength() > 0)
                        {
                            var firstHdd = hdds[0];
                            string free = firstHdd.TryGetProperty("free", out var fr) ? fr.GetString() ?? "" : "";
                            string capacity = firstHdd.TryGetProperty("capacity", out var cap) ? cap.GetString() ?? "" : "";
                            if (!string.IsNullOrEmpty(free))
                            {
                                // Combines the free and total values into one display string; the
                                // values are passed through exactly as the receiver formatted
                                // them.
                                hddInfo = $"{free} vapaana (yht. {capacity})";
                            }
                        }

                        // 4. Tuners Parsing & Tuner Family Mapping
                        var tunersList = new List<TunerInfo>();
                        if (infoElem.TryGetProperty("tuners", out var tunersElem) && tunersElem.ValueKind == JsonValueKind.Array)
                        {
                            // tIdx counts every array element, so Index is the tuner's position in
                            // the reply, and unnamed tuners get a default name built from that
                            // position.
                            int tIdx = 0;
                            foreach (var tEl in tunersElem.EnumerateArray())
                            {
                                string tName = tEl.TryGetProperty("name", out var tN) ? tN.GetString() ?? $"Viritin {tIdx}" : $"Viritin {tIdx}";
                                string tType = tEl.TryGetProperty("type", out var tT) ? tT.GetString() ?? "" : "";

                                // The type is upper-cased, so matching ignores case, and checks
                                // run C, then S, then T. A type mentioning several standards takes
                                // the first hit: "dvb-c/t2" becomes Cable, "DVB-S2" becomes
                                // Satellite, and anything else stays Unknown.
                                TunerFamily family = TunerFamily.Unknown;
                                if (tType.ToUpperInvariant().Contains("DVB-C")) family = TunerFamily.Cable;
                                else if (tType.ToUpperInvariant().Contains("DVB-S")) family = TunerFamily.Satellite;
                                else if (tType.ToUpperInvariant().Contains("DVB-T")) family = TunerFamily.Terrestrial;

                                tunersList.Add(new TunerInfo { Index = tIdx, Name = tName, Type = tType, Family = family });
                                tIdx++;
                            }
                        }

                        // Reaching here means the reply was valid even if model, distro parts,
                        // storage or tuners were missing; the tuner list may be empty but is never
                        // null.
                        return (true, model, fullDistro, tunersList, hddInfo, uptime);
                    }
                }
            }
            catch { }
            // Failure still returns a non-null, empty tuner list, so callers can enumerate Tuners
            // without a null check.
            return (false, null, null, new List<TunerInfo>(), null, null);
        }

        // --- NETWORK DISCOVERY ---

        public async Task<List<EnigmaBox>> DiscoverNetworkBoxesAsync()
        {
            // Builds the candidate list from local IPv4 interfaces, or from the fixed fallback
            // range when none is found.
            List<string> localSubnetIPs = GetLocalSubnetIPs();
            var discoveredBoxes = new ConcurrentBag<EnigmaBox>();
            // At most 32 probes are in flight at once. With one interface's 254 addresses and the
            // 3 s probe limit, worst case is ceil(254/32) = 8 waves, about 24 s.
            using var semaphore = new SemaphoreSlim(32);

            // Task.WhenAll materialises this sequence, which starts every lambda; each then waits
            // on the semaphore before probing.
            var scanTasks = localSubnetIPs.Select(async targetIp =>
            {
                await semaphore.WaitAsync();
                try
                {
                    // Probes use the default port 80, which is also the Port recorded on each
                    // found box.
                    var info = await QueryBoxInfoAsync(targetIp);
                    if (info.IsValid)
                    {
                        string name = string.IsNullOrWhiteSpace(info.Model) ? targetIp : info.Model;
                        // Probes finish on different threads, which is why results go into a
                        // ConcurrentBag rather than a List.
                        discoveredBoxes.Add(new EnigmaBox
                        {
                            Name = name,
                            Ip = targetIp,
                            Port = 80,
                            IsOnline = true,
                            Model = info.Model,
                            Distro = info.Distro,
                            Tuners = info.Tuners
                        });
                    }
                }
                finally { semaphore.Release(); }
            });

            await Task.WhenAll(scanTasks);
            // Sorting compares IP strings, not numbers, so an address ending in ".10" comes before
            // one ending in ".2".
            return discoveredBoxes.OrderBy(b => b.Ip).ToList();
        }

        /// <summary>
        /// Returns every host address in the first-three-octet range of each active IPv4 interface,
        /// or a fixed range when none is found.
        /// </summary>
        private List<string> GetLocalSubnetIPs()
        {
            var ips = new List<string>();
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Skips interfaces that are down and the loopback adapter; only IPv4 addresses
                    // are used below.
                    if (ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        foreach (var addr in ni.GetIPProperties().UnicastAddresses)
                        {
                            if (addr.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(addr.Address))
                            {
                                // Keeps only the first three octets and lists hosts 1 to 254,
                                // whatever the interface's real prefix length is. The machine's
                                // own address is included and simply gets probed.
                                byte[] baseBytes = addr.Address.GetAddressBytes();
                                for (int i = 1; i <= 254; i++)
                                    ips.Add($"{baseBytes[0]}.{baseBytes[1]}.{baseBytes[2]}.{i}");
                            }
                        }
                    }
                }
            }
            catch { }

            // The fixed range is used only when nothing at all was collected, whether from having
            // no suitable interface or an early exception.
            if (ips.Count == 0)
            {
                for (int i = 1; i <= 254; i++) ips.Add($"192.168.1.{i}");
            }
            // Two addresses sharing the same first three octets would list the range twice;
            // Distinct removes the repeats.
            return ips.Distinct().ToList();
        }

        /// <summary>
        /// Returns true when either remote-control endpoint reports success, and false otherwise.
        /// </summary>
        public async Task<bool> SendRemoteKeyAsync(string ip, string keyName)
        {
            try
            {
                // Maps the caller's key name to a numeric code. Any unlisted name maps to 0, and
                // that 0 is still sent rather than rejected.
                int keyCode = keyName switch
                {
                    "KEY_POWER" => 116,
                    "KEY_MUTE" => 113,
                    "KEY_TV" => 377,
                    "KEY_MODE" => 385,
                    "KEY_1" => 2,
                    "KEY_2" => 3,
                    "KEY_3" => 4,
                    "KEY_4" => 5,
                    "KEY_5" => 6,
                    "KEY_6" => 7,
                    "KEY_7" => 8,
                    "KEY_8" => 9,
                    "KEY_9" => 10,
                    "KEY_0" => 11,
                    "KEY_PREVIOUS" => 412,
                    "KEY_NEXT" => 407,
                    "KEY_VOLUMEUP" => 115,
                    "KEY_VOLUMEDOWN" => 114,
                    "KEY_UP" => 103,
                    "KEY_DOWN" => 108,
                    "KEY_LEFT" => 105,
                    "KEY_RIGHT" => 106,
                    "KEY_OK" => 352,
                    "KEY_CHANNELUP" => 402,
                    "KEY_CHANNELDOWN" => 403,
                    "KEY_MENU" => 139,
                    "KEY_EXIT" => 174,
                    "KEY_INFO" => 358,
                    "KEY_EPG" => 365,
                    "KEY_AUDIO" => 392,
                    "KEY_SUBTITLE" => 370,
                    "KEY_RED" => 398,
                    "KEY_GREEN" => 399,
                    "KEY_YELLOW" => 400,
                    "KEY_BLUE" => 401,
                    "KEY_REWIND" => 168,
                    "KEY_PLAY" => 207,
                    "KEY_PAUSE" => 119,
                    "KEY_FASTFORWARD" => 159,
                    "KEY_STOP" => 128,
                    "KEY_RECORD" => 167,
                    _ => 0
                };

                // The URL is built straight from the IP, so the request always goes to port 80,
                // whatever port the box was configured with.
                string url = $"http://{ip}/api/remotecontrol?type=0&key={keyCode}";
                var resp = await _http.GetAsync(url);
                // Only a non-success status reaches the second endpoint. A thrown exception from
                // the first call, such as a timeout or refused connection, goes to the catch and
                // returns false without trying it.
                if (resp.IsSuccessStatusCode) return true;

                string fallback = $"http://{ip}/web/remotecontrol?command={keyCode}";
                var resp2 = await _http.GetAsync(fallback);
                return resp2.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// The text is URL-escaped; timeout and type are sent unchanged, defaulting to 8 and 1.
        /// Success means only that the HTTP call returned a success status.
        /// </summary>
        public async Task<bool> SendMessageToTVAsync(string ip, string text, int timeoutSeconds = 8, int type = 1)
        {
            try
            {
                string url = $"http://{ip}/api/message?text={Uri.EscapeDataString(text)}&type={type}&timeout={timeoutSeconds}";
                var resp = await _http.GetAsync(url);
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public async Task<BitmapImage> GrabScreenshotAsync(string ip)
        {
            try
            {
                // Requests a JPEG using the fixed query values format=jpg, mode=all and r=720.
                string grabUrl = "http://" + ip + "/grab?format=jpg&mode=all&r=720";
                // A 4 s token bounds both the request and the body read, below the client's 5 s
                // limit.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4.0));
                var resp = await _http.GetAsync(grabUrl, cts.Token);
                if (resp.IsSuccessStatusCode)
                {
                    byte[] bytes = await resp.Content.ReadAsByteArrayAsync(cts.Token);
                    var image = new BitmapImage();
                    using var ms = new MemoryStream(bytes);
                    image.BeginInit();
                    // OnLoad decodes the image inside EndInit, which is why the MemoryStream can
                    // be disposed when the method returns.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = ms;
                    image.EndInit();
                    // Freezing makes the bitmap read-only and usable from any thread, since the
                    // awaited continuation may not run on the UI thread.
                    image.Freeze();
                    return image;
                }
            }
            catch { }
            // Null covers both a non-success status and any failure, including bytes that WPF
            // cannot decode as an image.
            return null;
        }

        public async Task<bool> ZapToChannelAsync(string ip, string sRef)
        {
            try
            {
                // The service reference is URL-escaped, so its colons and spaces reach the box
                // intact.
                string apiUrl = "http://" + ip + "/api/zap?sRef=" + Uri.EscapeDataString(sRef);
                var resp = await _http.GetAsync(apiUrl);
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public async Task<bool> SetPowerStateAsync(string ip, int state)
        {
            try
            {
                // The state number is sent as given; this method does not check its range.
                string apiUrl = $"http://{ip}/api/powerstate?newstate={state}";
                var resp = await _http.GetAsync(apiUrl);
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public async Task<(string ChannelName, string Title, string Description, double BeginTimestamp, int Duration)> FetchNowPlayingAsync(string ip)
        {
            try
            {
                // Any failure or missing "info" ends in the empty tuple below; a non-numeric
                // "begin_timestamp" or "duration" throws in GetDouble/GetInt32 and ends the same
                // way.
                string apiUrl = "http://" + ip + "/api/getcurrent";
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3.0));
                var resp = await _http.GetAsync(apiUrl, cts.Token);
                if (resp.IsSuccessStatusCode)
                {
                    string json = await resp.Content.ReadAsStringAsync(cts.Token);
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("info", out var infoElem))
                    {
                        string name = infoElem.TryGetProperty("name", out var nEl) ? nEl.GetString() ?? "" : "";
                        string title = infoElem.TryGetProperty("title", out var tEl) ? tEl.GetString() ?? "" : "";
                        string desc = infoElem.TryGetProperty("description", out var dEl) ? dEl.GetString() ?? "" : "";
                        double begin = infoElem.TryGetProperty("begin_timestamp", out var bEl) ? bEl.GetDouble() : 0;
                        int dur = infoElem.TryGetProperty("duration", out var durEl) ? durEl.GetInt32() : 0;
                        return (name, title, desc, begin, dur);
                    }
                }
            }
            catch { }
            // Callers get empty strings and zeros rather than null, so the tuple can be shown
            // directly.
            return ("", "", "", 0, 0);
        }

        /// <summary>
        /// Each bouquet entry is expected to be an array with the id first and the name second;
        /// shorter entries and non-array entries are skipped. isRadio is only copied onto the
        /// results and is not sent in the request.
        /// </summary>
        public async Task<List<Bouquet>> FetchBouquetsAsync(string ip, bool isRadio, int port = 80)
        {
            // The list is created outside the try, so if a later entry throws, the bouquets
            // already added are still returned.
            var result = new List<Bouquet>();
            try
            {
                string path = "api/bouquets";
                string url = FormatUrl(ip, port, path);
                var resp = await _http.GetAsync(url);
                if (resp.IsSuccessStatusCode)
                {
                    string json = await resp.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("bouquets", out var bouquetsElem) && bouquetsElem.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var b in bouquetsElem.EnumerateArray())
                        {
                            if (b.ValueKind == JsonValueKind.Array && b.GetArrayLength() >= 2)
                            {
                                // GetString throws on a non-string element, which stops the loop;
                                // the partial list collected so far is what the caller receives.
                                string id = b[0].GetString() ?? "";
                                string name = b[1].GetString() ?? "";
                                result.Add(new Bouquet { Id = id, Name = name, IsRadio = isRadio });
                            }
                        }
                    }
                }
            }
            catch { }
            return result;
        }

        public async Task<List<Channel>> FetchChannelsAsync(string ip, string bouquetRef, int port = 80)
        {
            var result = new List<Channel>();
            try
            {
                // The bouquet reference is escaped because it is passed as a query value.
                string path = "api/getservices?sRef=" + Uri.EscapeDataString(bouquetRef);
                string url = FormatUrl(ip, port, path);
                var resp = await _http.GetAsync(url);
                if (resp.IsSuccessStatusCode)
                {
                    string json = await resp.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("services", out var servicesElem) && servicesElem.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var s in servicesElem.EnumerateArray())
                        {
                            string sRef = s.TryGetProperty("servicereference", out var rEl) ? rEl.GetString() ?? "" : "";
                            string name = s.TryGetProperty("servicename", out var nEl) ? nEl.GetString() ?? "" : "";
                            // Entries whose reference starts with "1:64:" are dropped, as are
                            // entries with a blank name; the rest keep the box's order.
                            if (!sRef.StartsWith("1:64:") && !string.IsNullOrWhiteSpace(name))
                            {
                                result.Add(new Channel { Id = sRef, Name = name });
                            }
                        }
                    }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// The reply is two-level: each top-level service carries a "subservices" array, and all of
        /// them are flattened into one list. A channel listed under several groups appears once per
        /// group. isRadio is not used in this method.
        /// </summary>
        public async Task<List<Channel>> FetchAllChannelsAsync(string ip, bool isRadio, int port = 80)
        {
            var allChannels = new List<Channel>();
            try
            {
                string path = "api/getallservices";
                string url = FormatUrl(ip, port, path);
                var resp = await _http.GetAsync(url);
                if (resp.IsSuccessStatusCode)
                {
                    string json = await resp.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("services", out var rootServices) && rootServices.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var rootService in rootServices.EnumerateArray())
                        {
                            if (rootService.TryGetProperty("subservices", out var subElem) && subElem.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var s in subElem.EnumerateArray())
                                {
                                    string sRef = s.TryGetProperty("servicereference", out var rEl) ? rEl.GetString() ?? "" : "";
                                    string name = s.TryGetProperty("servicename", out var nEl) ? nEl.GetString() ?? "" : "";
                                    // Applies the same "1:64:" prefix and blank-name filter as
                                    // FetchChannelsAsync, so both methods return the same kind of
                                    // list.
                                    if (!sRef.StartsWith("1:64:") && !string.IsNullOrWhiteSpace(name))
                                    {
                                        allChannels.Add(new Channel { Id = sRef, Name = name });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return allChannels;
        }

        public async Task<List<EPGEvent>> FetchEPGAsync(string ip, string sRef, int port = 80)
        {
            var result = new List<EPGEvent>();
            try
            {
                string path = "api/epgservice?sRef=" + Uri.EscapeDataString(sRef);
                string url = FormatUrl(ip, port, path);
                // A 4 s token bounds both the request and the body read.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4.0));
                var resp = await _http.GetAsync(url, cts.Token);
                if (resp.IsSuccessStatusCode)
                {
                    string json = await resp.Content.ReadAsStringAsync(cts.Token);
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("events", out var eventsElem) && eventsElem.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var e in eventsElem.EnumerateArray())
                        {
                            // Takes "id" if present, otherwise "eventid", otherwise 0. A value
                            // that is not an Int32 throws, ending the loop with the events parsed
                            // so far.
                            int id = 0;
                            if (e.TryGetProperty("id", out var idEl)) id = idEl.GetInt32();
                            else if (e.TryGetProperty("eventid", out var eidEl)) id = eidEl.GetInt32();

                            string title = e.TryGetProperty("title", out var tEl) ? tEl.GetString() ?? "" : "";

                            // Short and long descriptions are read under either spelling, long
                            // form first, so replies using either key name are covered.
                            string shortDesc = "";
                            if (e.TryGetProperty("shortdescription", out var sdEl))
                                shortDesc = sdEl.GetString() ?? "";
                            else if (e.TryGetProperty("shortdesc", out var sdEl2))
                                shortDesc = sdEl2.GetString() ?? "";

                            string longDesc = "";
                            if (e.TryGetProperty("longdescription", out var ldEl))
                                longDesc = ldEl.GetString() ?? "";
                            else if (e.TryGetProperty("longdesc", out var ldEl2))
                                longDesc = ldEl2.GetString() ?? "";

                            double beginTime = e.TryGetProperty("begin_timestamp", out var bEl) ? bEl.GetDouble() : 0;
                            int duration = e.TryGetProperty("duration", out var dEl) ? dEl.GetInt32() : 0;

                            // Titles and descriptions are HTML-decoded. SRef is the requested
                            // reference, not a value read from the event.
                            result.Add(new EPGEvent
                            {
                                Id = id,
                                Title = WebUtility.HtmlDecode(title),
                                Description = WebUtility.HtmlDecode(shortDesc),
                                LongDescription = WebUtility.HtmlDecode(longDesc),
                                BeginTimestamp = beginTime,
                                Duration = duration,
                                SRef = sRef
                            });
                        }
                    }
                }
            }
            catch { }
            // Sorted by start time; events without "begin_timestamp" keep 0 and therefore sort
            // first.
            return result.OrderBy(e => e.BeginTimestamp).ToList();
        }

        public async Task<List<EnigmaTimer>> FetchTimersAsync(string ip, int port = 80)
        {
            var result = new List<EnigmaTimer>();
            try
            {
                string path = "api/timerlist";
                string url = FormatUrl(ip, port, path);
                var resp = await _http.GetAsync(url);
                if (resp.IsSuccessStatusCode)
                {
                    string json = await resp.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("timers", out var timersElem) && timersElem.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var t in timersElem.EnumerateArray())
                        {
                            // Missing fields default to 0 or an empty string; a present field of
                            // the wrong JSON kind throws and ends the loop, keeping earlier
                            // timers.
                            int eit = t.TryGetProperty("eit", out var eEl) ? eEl.GetInt32() : 0;
                            string sRef = t.TryGetProperty("serviceref", out var rEl) ? rEl.GetString() ?? "" : "";
                            string name = t.TryGetProperty("name", out var nEl) ? nEl.GetString() ?? "" : "";
                            string desc = t.TryGetProperty("description", out var dEl) ? dEl.GetString() ?? "" : "";
                            double begin = t.TryGetProperty("begin", out var bEl) ? bEl.GetDouble() : 0;
                            double end = t.TryGetProperty("end", out var enEl) ? enEl.GetDouble() : 0;
                            int state = t.TryGetProperty("state", out var stEl) ? stEl.GetInt32() : 0;

                            result.Add(new EnigmaTimer
                            {
                                EventId = eit,
                                SRef = sRef,
                                Name = WebUtility.HtmlDecode(name),
                                Description = WebUtility.HtmlDecode(desc),
                                Begin = begin,
                                End = end,
                                State = state
                            });
                        }
                    }
                }
            }
            catch { }
            // Sorted by start time, with timers lacking "begin" first.
            return result.OrderBy(t => t.Begin).ToList();
        }

        public async Task<bool> DeleteTimerAsync(string ip, string sRef, double begin, double end, int port = 80)
        {
            try
            {
                // begin and end are cast to long, so fractional seconds are cut off: 1234.9
                // becomes 1234.
                string path = $"api/timerdelete?sRef={Uri.EscapeDataString(sRef)}&begin={(long)begin}&end={(long)end}";
                string url = FormatUrl(ip, port, path);
                var resp = await _http.GetAsync(url);
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public async Task<bool> AddTimerAsync(string ip, string sRef, double begin, double end, string name, string description, int port = 80)
        {
            try
            {
                // sRef, name and description are each escaped; a null name or description makes
                // EscapeDataString throw, and the method returns false.
                string path = $"api/timeradd?sRef={Uri.EscapeDataString(sRef)}&begin={(long)begin}&end={(long)end}&name={Uri.EscapeDataString(name)}&description={Uri.EscapeDataString(description)}";
                string url = FormatUrl(ip, port, path);
                var resp = await _http.GetAsync(url);
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// This reads an XML page rather than the JSON API. Parsing goes through XDocument first
        /// and falls back to a regex when the markup does not parse.
        /// </summary>
        public async Task<List<AutoTimerRule>> FetchAutoTimersAsync(string ip, int port = 80)
        {
            var result = new List<AutoTimerRule>();
            try
            {
                string path = "autotimer";
                string url = FormatUrl(ip, port, path);
                var resp = await _http.GetAsync(url);
                if (resp.IsSuccessStatusCode)
                {
                    string xml = await resp.Content.ReadAsStringAsync();
                    // A blank body returns an empty list without attempting either parser.
                    if (!string.IsNullOrWhiteSpace(xml))
                    {
                        try
                        {
                            var doc = XDocument.Parse(xml);
                            // Descendants finds "timer" elements at any depth, not only directly
                            // under the root.
                            var timers = doc.Descendants("timer");
                            foreach (var timer in timers)
                            {
                                string rId = timer.Attribute("id")?.Value ?? "";
                                string name = timer.Attribute("name")?.Value ?? "";
                                string match = timer.Attribute("match")?.Value ?? "";

                                // A rule without a name shows its match text instead. It is kept
                                // when it has an id or a resulting non-empty name, so a rule with
                                // only a match value is still listed.
                                if (string.IsNullOrEmpty(name)) name = match;
                                if (!string.IsNullOrEmpty(rId) || !string.IsNullOrEmpty(name))
                                {
                                    result.Add(new AutoTimerRule
                                    {
                                        RuleId = rId,
                                        Name = WebUtility.HtmlDecode(name),
                                        Match = WebUtility.HtmlDecode(match)
                                    });
                                }
                            }
                        }
                        catch
                        {
                            // Runs only when XDocument.Parse throws. The pattern requires name,
                            // match and id attributes in that order, with a numeric id, so timers
                            // with other attribute orders are not picked up here.
                            var matches = Regex.Matches(xml, @"<timer\s+[^>]*name=""([^""]+)""[^>]*match=""([^""]+)""[^>]*id=""(\d+)""", RegexOptions.IgnoreCase);
                            foreach (Match m in matches)
                            {
                                result.Add(new AutoTimerRule
                                {
                                    Name = WebUtility.HtmlDecode(m.Groups[1].Value),
                                    Match = WebUtility.HtmlDecode(m.Groups[2].Value),
                                    RuleId = m.Groups[3].Value
                                });
                            }
                        }
                    }
                }
            }
            catch { }
            return result;
        }

        public async Task<bool> DeleteAutoTimerAsync(string ip, string ruleId, int port = 80)
        {
            try
            {
                // Sends the removal first; its status is what the method finally returns.
                string path = "autotimer/remove?id=" + Uri.EscapeDataString(ruleId);
                string url = FormatUrl(ip, port, path);
                var resp = await _http.GetAsync(url);

                // The reload runs after the removal regardless of the removal's status. Its
                // response and any exception are ignored, so it never changes the result.
                try
                {
                    string reloadPath = "api/autotimer/reload";
                    string reloadUrl = FormatUrl(ip, port, reloadPath);
                    await _http.GetAsync(reloadUrl);
                }
                catch { }

                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        public async Task<List<EnigmaMovie>> FetchMoviesAsync(string ip, int port = 80)
        {
            var result = new List<EnigmaMovie>();
            try
            {
                string path = "api/movielist";
                string url = FormatUrl(ip, port, path);
                var resp = await _http.GetAsync(url);
                if (resp.IsSuccessStatusCode)
                {
                    string json = await resp.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    // Missing fields default to empty strings or 0. A non-numeric "filesize" or
                    // "recordingtime" throws and ends the loop with the movies already read.
                    if (doc.RootElement.TryGetProperty("movies", out var moviesElem) && moviesElem.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var m in moviesElem.EnumerateArray())
                        {
                            string sRef = m.TryGetProperty("serviceref", out var rEl) ? rEl.GetString() ?? "" : "";
                            string title = m.TryGetProperty("eventname", out var tEl) ? tEl.GetString() ?? "" : "";
                            string desc = m.TryGetProperty("description", out var dEl) ? dEl.GetString() ?? "" : "";
                            string filename = m.TryGetProperty("filename", out var fEl) ? fEl.GetString() ?? "" : "";
                            long size = m.TryGetProperty("filesize", out var sEl) ? sEl.GetInt64() : 0;
                            double time = m.TryGetProperty("recordingtime", out var tiEl) ? tiEl.GetDouble() : 0;

                            // Id holds the recording's service reference, which is what
                            // DeleteMovieAsync expects as sRef.
                            result.Add(new EnigmaMovie
                            {
                                Id = sRef,
                                Name = WebUtility.HtmlDecode(title),
                                Description = WebUtility.HtmlDecode(desc),
                                Filename = filename,
                                Filesize = size,
                                Time = time
                            });
                        }
                    }
                }
            }
            catch { }
            // Newest recordings first; entries without "recordingtime" (0) go last.
            return result.OrderByDescending(m => m.Time).ToList();
        }

        public async Task<bool> DeleteMovieAsync(string ip, string sRef, int port = 80)
        {
            try
            {
                // The recording reference is escaped; success means only an HTTP success status.
                string path = "api/moviedelete?sRef=" + Uri.EscapeDataString(sRef);
                string url = FormatUrl(ip, port, path);
                var resp = await _http.GetAsync(url);
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        // --- FTP AND TELNET ---

        public async Task<Dictionary<string, string>> FetchBoxSettingsAsync(string ip)
        {
            // Reads the settings file over FTP first and, if that throws, over Telnet with cat.
            // Returns null when both paths fail.
            try
            {
                var request = (FtpWebRequest)WebRequest.Create($"ftp://root:@{ip}/etc/enigma2/settings");
                request.Method = WebRequestMethods.Ftp.DownloadFile;
                // FtpWebRequest.Timeout is in milliseconds, so the download may wait 4 s.
                request.Timeout = 4000;

                using var response = (FtpWebResponse)await request.GetResponseAsync();
                using var stream = response.GetResponseStream();
                using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
                string content = await reader.ReadToEndAsync();
                // The whole file is read as UTF-8 text before SettingsParser turns it into a
                // dictionary.
                return SettingsParser.Shared.Parse(content);
            }
            catch { }

            try
            {
                // ExecuteTelnetCommandAsync reports failures as text rather than throwing, so this
                // call rarely reaches the catch.
                string cmdResult = await ExecuteTelnetCommandAsync(ip, "cat /etc/enigma2/settings", 23, 4000);
                // Requiring "config." in the output keeps Telnet error strings from being parsed
                // as settings. The output still contains any banner and echoed command text, which
                // goes to the parser as is.
                if (!string.IsNullOrWhiteSpace(cmdResult) && cmdResult.Contains("config."))
                {
                    return SettingsParser.Shared.Parse(cmdResult);
                }
            }
            catch { }

            return null;
        }

        public async Task<bool> UploadBoxSettingsAsync(string ip, Dictionary<string, string> settings)
        {
            try
            {
                // Each pair becomes one "key=value" line in the dictionary's enumeration order,
                // and the whole text is encoded as UTF-8.
                var settingsText = new System.Text.StringBuilder();
                foreach (var kv in settings)
                {
                    settingsText.AppendLine($"{kv.Key}={kv.Value}");
                }

                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(settingsText.ToString());

                // The steps run in a fixed order: "init 4", a 1.5 s pause, the FTP upload, a 0.5 s
                // pause, then "init 3". Telnet replies are not checked, so a failed "init 4" still
                // proceeds to the upload.
                await ExecuteTelnetCommandAsync(ip, "init 4", 23, 3000);
                await Task.Delay(1500);

                var request = (FtpWebRequest)WebRequest.Create($"ftp://root:@{ip}/etc/enigma2/settings");
                request.Method = WebRequestMethods.Ftp.UploadFile;
                request.Timeout = 5000;
                // ContentLength is set to the byte count so the upload size matches the encoded
                // text.
                request.ContentLength = bytes.Length;

                // If the upload throws, the catch still sends "init 3" and returns false.
                using (var reqStream = await request.GetRequestStreamAsync())
                {
                    await reqStream.WriteAsync(bytes, 0, bytes.Length);
                }

                await Task.Delay(500);
                await ExecuteTelnetCommandAsync(ip, "init 3", 23, 3000);
                // True means the bytes were written without an exception; the output of "init 3"
                // is not inspected.
                return true;
            }
            catch
            {
                await ExecuteTelnetCommandAsync(ip, "init 3", 23, 3000);
                return false;
            }
        }

        public async Task<bool> UploadBootlogoAsync(string ip, byte[] mviBytes, string remoteDir, string fileName)
        {
            try
            {
                // The path is remoteDir with trailing slashes trimmed, then "/" and fileName. It
                // is appended directly after the host, so remoteDir needs a leading "/": "/a/b/"
                // with "x" becomes "/a/b/x".
                var req = (FtpWebRequest)WebRequest.Create($"ftp://root:@{ip}{remoteDir.TrimEnd('/')}/{fileName}");
                req.Method = WebRequestMethods.Ftp.UploadFile;
                req.Timeout = 8000;
                req.ContentLength = mviBytes.Length;

                // The bytes are written through the request stream, and the stream is disposed
                // when the method exits; true means the write did not throw.
                using var stream = await req.GetRequestStreamAsync();
                await stream.WriteAsync(mviBytes, 0, mviBytes.Length);
                return true;
            }
            catch { return false; }
        }

        public async Task<byte[]> DownloadBootlogoAsync(string ip, string remoteDir, string fileName)
        {
            try
            {
                // Builds the path the same way as the upload, so the same remoteDir and fileName
                // pair reads back what was written.
                var req = (FtpWebRequest)WebRequest.Create($"ftp://root:@{ip}{remoteDir.TrimEnd('/')}/{fileName}");
                req.Method = WebRequestMethods.Ftp.DownloadFile;
                req.Timeout = 5000;
                using var resp = (FtpWebResponse)await req.GetResponseAsync();
                using var stream = resp.GetResponseStream();
                using var ms = new MemoryStream();
                await stream.CopyToAsync(ms);
                // A reachable but empty file yields an empty array; only failures return null.
                return ms.ToArray();
            }
            catch { return null; }
        }

        /// <summary>
        /// Never throws. Connection failures and exceptions come back as error text, so callers
        /// that care must inspect the string, as FetchBoxSettingsAsync does.
        /// </summary>
        public async Task<string> ExecuteTelnetCommandAsync(string ip, string command, int port = 23, int timeoutMs = 6000)
        {
            // Runs the whole exchange on the thread pool and returns its string.
            return await Task.Run(async () =>
            {
                try
                {
                    using var client = new TcpClient();
                    var connectTask = client.ConnectAsync(ip, port);
                    // Races the connect against a timeoutMs delay. On timeout the pending connect
                    // is abandoned and the client disposed when this scope ends.
                    if (await Task.WhenAny(connectTask, Task.Delay(timeoutMs)) != connectTask || !client.Connected)
                        return "Virhe: Yhteys Telnet-porttiin 23 epäonnistui.";

                    using var stream = client.GetStream();
                    stream.ReadTimeout = timeoutMs;
                    stream.WriteTimeout = timeoutMs;

                    var sb = new System.Text.StringBuilder();
                    byte[] buffer = new byte[4096];

                    // Waits 500 ms for a banner. If one arrived and contains "login:", it answers
                    // "root" and waits 400 ms; with no banner the command is sent straight away.
                    await Task.Delay(500);
                    if (stream.DataAvailable)
                    {
                        int bytes = await stream.ReadAsync(buffer, 0, buffer.Length);
                        string banner = System.Text.Encoding.ASCII.GetString(buffer, 0, bytes);
                        sb.Append(banner);

                        if (banner.Contains("login:", StringComparison.OrdinalIgnoreCase))
                        {
                            byte[] rootUser = System.Text.Encoding.ASCII.GetBytes("root\n");
                            await stream.WriteAsync(rootUser, 0, rootUser.Length);
                            await Task.Delay(400);
                        }
                    }

                    // The command is sent as ASCII followed by a single newline.
                    byte[] comm = System.Text.Encoding.ASCII.GetBytes(command + "\n");
                    await stream.WriteAsync(comm, 0, comm.Length);

                    // Polls every 250 ms until timeoutMs passes, reading up to 4096 bytes per
                    // poll. It stops at the first quiet poll once anything has been buffered;
                    // because a banner may already be in sb, that can end the loop 250 ms after
                    // the command if no output has arrived yet.
                    var sw = Stopwatch.StartNew();
                    while (sw.ElapsedMilliseconds < timeoutMs)
                    {
                        await Task.Delay(250);
                        if (stream.DataAvailable)
                        {
                            int bytes = await stream.ReadAsync(buffer, 0, buffer.Length);
                            // Decoding uses ASCII, so any byte above 127 appears as "?".
                            if (bytes > 0) sb.Append(System.Text.Encoding.ASCII.GetString(buffer, 0, bytes));
                        }
                        else if (sb.Length > 0) break;
                    }

                    string raw = sb.ToString();
                    // Removes ANSI CSI sequences (ESC, "[", parameter bytes, one final byte in the
                    // range "@" to "~"), then trims the result. The returned text still includes
                    // any banner and echoed input.
                    return System.Text.RegularExpressions.Regex.Replace(raw, @"\x1B\[[^@-~]*[@-~]", "").Trim();
                }
                catch (Exception ex) { return "Telnet-virhe: " + ex.Message; }
            });
        }
    }
}
