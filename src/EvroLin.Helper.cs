/*
 * Runs one elevated VPN action chosen by a string: installing the embedded tunnel engine package,
 * connecting, or disconnecting. Connecting refuses to start while another tunnel service is
 * running. It then tears down any earlier tunnel and adds host routes for the controller's IPv4
 * addresses through the current gateway. Last, it writes the tunnel config and installs it as an
 * on-demand service. Added routes are recorded in a file, so disconnecting deletes only routes
 * that still match what was added. A failure during connect rolls back through Disconnect, and
 * every exception in Run ends as a message box with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;

namespace EvroLin
{
    internal static class Helper
    {
        private static readonly string RouteFile = Path.Combine(Core.SecureDir, "routes.json");
        [StructLayout(LayoutKind.Sequential)]
        private struct Route { public uint dest, mask, policy, nextHop, ifIndex, type, proto, age, nextHopAS, metric1, metric2, metric3, metric4, metric5; }
        [DllImport("iphlpapi.dll")]
        private static extern uint GetBestRoute(uint destination, uint source, out Route route);
        private static string Ip(uint n) { return new IPAddress(BitConverter.GetBytes(n)).ToString(); }
        private static void DeleteOwnedRoutes()
        {
            if (!File.Exists(RouteFile)) return;
            var saved = Core.Json.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(RouteFile));
            foreach (var item in saved)
            {
                IPAddress address, gateway; uint ifIndex;
                Route current;
                if (!IPAddress.TryParse(Core.S(item, "ip"), out address) || !IPAddress.TryParse(Core.S(item, "gateway"), out gateway) || !uint.TryParse(Core.S(item, "index"), out ifIndex)) continue;
                // A saved route is deleted only while the best route is still that exact /32 on
                // the same interface and gateway, so a route changed by something else is left in
                // place.
                if (GetBestRoute(BitConverter.ToUInt32(address.GetAddressBytes(), 0), 0, out current) == 0 && current.mask == uint.MaxValue && current.ifIndex == ifIndex && Ip(current.nextHop) == gateway.ToString())
                {
                    // Delete failures are swallowed so the remaining entries are still processed
                    // and the file is still removed.
                    try { Core.Run(Path.Combine(Environment.SystemDirectory, "route.exe"), "DELETE " + address + " MASK 255.255.255.255 " + gateway + " IF " + ifIndex, null, 45000); } catch { }
                }
            }
            // The record is removed even when some entries were skipped or failed to delete.
            File.Delete(RouteFile);
        }
        private static void ControllerRoutes()
        {
            var owned = new List<Dictionary<string, object>>();
            foreach (var address in Dns.GetHostAddresses("controller.example").Where(x => x.AddressFamily == AddressFamily.InterNetwork))
            {
                Route best;
                // With no route at all the controller cannot be reached, so connecting stops
                // before any route is added.
                if (GetBestRoute(BitConverter.ToUInt32(address.GetAddressBytes(), 0), 0, out best) != 0) throw new Exception("No internet route to the VPN service.");
                // An all-ones mask means a host route for this address already exists; it is
                // neither added nor recorded, so disconnect never deletes it.
                if (best.mask == uint.MaxValue) continue;
                var gateway = Ip(best.nextHop);
                Core.Run(Path.Combine(Environment.SystemDirectory, "route.exe"), "ADD " + address + " MASK 255.255.255.255 " + gateway + " METRIC 1 IF " + best.ifIndex, null, 45000);
                owned.Add(new Dictionary<string, object> { { "ip", address.ToString() }, { "gateway", gateway }, { "index", best.ifIndex } });
                // Rewritten after each added route, so a failure partway through still leaves a
                // record of the routes already added.
                File.WriteAllText(RouteFile, Core.Json.Serialize(owned));
            }
        }
        private static void Disconnect()
        {
            var installed = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "WireGuardTunnel$" + Core.Tunnel);
            // The controller is disposed at once because only the service's existence is needed.
            if (installed != null) { installed.Dispose(); Core.Run(Core.Engine, "/uninstalltunnelservice " + Core.Tunnel, null, 45000); }
            DeleteOwnedRoutes();
            var file = Path.Combine(Core.SecureDir, Core.Tunnel + ".conf");
            if (File.Exists(file)) File.Delete(file);
        }
        private static void Install()
        {
            if (Core.EngineReady) return;
            var msi = Path.Combine(Core.SecureDir, "wireguard-engine.msi");
            using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("WireGuardEngine"))
            using (var target = File.Create(msi))
            {
                if (source == null) throw new Exception("VPN setup component is missing.");
                source.CopyTo(target);
            }
            // The extracted package must match a fixed hash before anything else inspects or runs
            // it.
            if (Core.Hash(File.ReadAllBytes(msi)) != "7bfed60ad61b785c914b38b61555a975488e1d3ec472dbfb2fcdf498fca75242")
                throw new Exception("VPN setup checksum failed.");
            // Single quotes are doubled for PowerShell literal quoting; the script exits 1 unless
            // the signature is valid and the signer subject matches the expected organization.
            var command = "$s=Get-AuthenticodeSignature -LiteralPath '" + msi.Replace("'", "''") + "'; if ($s.Status -ne 'Valid' -or $s.SignerCertificate.Subject -notmatch 'O=WireGuard LLC') { exit 1 }";
            // EncodedCommand takes base64 of UTF-16LE text, which avoids quoting the script on the
            // command line.
            Core.Run(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"), "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(command)), null, 45000);
            var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), "/i " + Core.Quote(msi) + " /qn /norestart DO_NOT_LAUNCH=1") { UseShellExecute = false, CreateNoWindow = true };
            // msiexec returns 3010 for success that needs a restart, so only that code and 0 are
            // accepted.
            using (var process = Process.Start(start)) { process.WaitForExit(); if (process.ExitCode != 0 && process.ExitCode != 3010) throw new Exception("VPN engine installation failed (" + process.ExitCode + ")."); }
            File.Delete(msi);
            if (!Core.EngineReady) throw new Exception("Restart Windows to finish VPN setup.");
        }
        public static int Run(string action)
        {
            try
            {
                if (!Core.IsAdmin) throw new Exception("Windows administrator permission is required.");
                // Both the parent directory and the secure directory are protected before any
                // action reads or writes files there.
                Core.ProtectDirectory(Path.GetDirectoryName(Core.SecureDir), false);
                Core.ProtectDirectory(Core.SecureDir, false);
                if (action == "install") Install();
                else if (action == "disconnect") Disconnect();
                else if (action == "connect")
                {
                    var request = Core.Load("request.bin");
                    if (request.Count == 0) throw new Exception("Use the same Windows administrator account when approving the connection.");
                    var created = Core.N(request, "created");
                    // Requests more than 120 seconds away from the current clock in either
                    // direction are rejected; e.g. created 1000 with now 1125 gives 125, which
                    // expires.
                    if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - created) > 120) throw new Exception("Connection request expired. Try again.");
                    var config = Core.Configuration(request);
                    // Only other running tunnel services block; this program's own tunnel is
                    // removed by the Disconnect below.
                    foreach (var other in ServiceController.GetServices())
                        using (other) if (other.ServiceName.StartsWith("WireGuardTunnel$", StringComparison.Ordinal) && other.ServiceName != "WireGuardTunnel$" + Core.Tunnel && other.Status == ServiceControllerStatus.Running) throw new Exception("Disconnect your other WireGuard VPN first.");
                    Disconnect();
                    try
                    {
                        ControllerRoutes();
                        var file = Path.Combine(Core.SecureDir, Core.Tunnel + ".conf");
                        // Written as UTF-8 without a byte order mark.
                        File.WriteAllText(file, config, new UTF8Encoding(false));
                        Core.Run(Core.Engine, "/installtunnelservice " + Core.Quote(file), null, 45000);
                        // Sets the service to start on demand instead of automatically at boot.
                        Core.Run(Path.Combine(Environment.SystemDirectory, "sc.exe"), "config " + Core.Quote("WireGuardTunnel$" + Core.Tunnel) + " start= demand", null, 45000);
                        // WaitForStatus throws after 25 seconds without reaching Running, which
                        // triggers the rollback below.
                        using (var service = new ServiceController("WireGuardTunnel$" + Core.Tunnel)) service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(25));
                    }
                    catch { try { Disconnect(); } catch { } throw; }
                }
                else throw new Exception("Unknown VPN action.");
                return 0;
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "EvroLin", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
        }
    }
}
