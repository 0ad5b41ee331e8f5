/*
 * Samples the current connection, which may be offline, on a mobile adapter, or carrying a Windows
 * cost value, and writes a JSON report of what the pause gate would decide if pausing were on.
 * Read makes the single COM call and always releases the COM object, turning any expected failure
 * into an Unknown sample. Probe runs Read with a time limit, passes the result through a
 * NetworkGate76 that is switched on, and records the sample and the decision.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

public static class WindowsNetwork76 {
    /// <summary>
    /// An adapter counts only while it is Up, so an idle mobile modem does not mark the connection
    /// as mobile.
    /// </summary>
    internal static bool MobileAdapter(int type, OperationalStatus state) {
        return state == OperationalStatus.Up &&
            (type == (int)NetworkInterfaceType.Wwanpp || type == (int)NetworkInterfaceType.Wwanpp2 ||
             type == (int)NetworkInterfaceType.Wman);
    }

    public static NetworkSample76 Read() {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return NetworkSample76.Unknown();
        object manager = null;
        try {
            bool available = NetworkInterface.GetIsNetworkAvailable();
            bool mobile = NetworkInterface.GetAllNetworkInterfaces().Any(n => MobileAdapter((int)n.NetworkInterfaceType, n.OperationalStatus));
            // When offline, the COM call is skipped and the sample reports no cost (flags 0, cost
            // not known).
            if (!available) return new NetworkSample76(false, mobile, false, 0, "OFFLINE");
            Guid clsid = new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B");
            manager = Activator.CreateInstance(Type.GetTypeFromCLSID(clsid, true));
            uint cost;
            // GetCost returns its status code rather than throwing. Any nonzero code leaves the
            // cost marked as not known and the status as UNAVAILABLE.
            int result = ((CostManager)manager).GetCost(out cost, IntPtr.Zero);
            return new NetworkSample76(available, mobile, result == 0, cost, result == 0 ? "OBSERVED" : "UNAVAILABLE");
        } catch (COMException) { return NetworkSample76.Unknown(); } catch (InvalidCastException) { return NetworkSample76.Unknown(); }
        catch (NetworkInformationException) { return NetworkSample76.Unknown(); } catch (NotSupportedException) { return NetworkSample76.Unknown(); }
        catch (UnauthorizedAccessException) { return NetworkSample76.Unknown(); } catch (SecurityException) { return NetworkSample76.Unknown(); }
        finally { if (manager != null && Marshal.IsComObject(manager)) Marshal.FinalReleaseComObject(manager); }
    }

    public static int Probe(string destination) {
        // Read runs on a worker task so a hung COM call cannot block the probe for more than 10
        // seconds. On a timeout or a fault, the sample stays Unknown.
        Task<NetworkSample76> task = Task.Run(() => Read());
        NetworkSample76 sample = NetworkSample76.Unknown();
        try { if (task.Wait(10000)) sample = task.Result; } catch (AggregateException) {}
        var gate = new NetworkGate76();
        // The gate is switched on so that decision_if_enabled shows what pausing would do,
        // whatever the saved setting is.
        gate.Configure(true);
        gate.Update(sample);
        File.WriteAllText(destination, new JavaScriptSerializer().Serialize(new {
            schema = "galrilor-network76-native-probe", status = sample.Probe,
            windows = Environment.OSVersion.Platform == PlatformID.Win32NT, cost_api_observed = sample.CostKnown,
            network_available = sample.Available, mobile_adapter_active = sample.Mobile, cost_flags = sample.Cost, decision_if_enabled = gate.State(),
            http_requests_sent = false, network_identifiers_collected = false, settings_read = false, settings_changed = false,
            live_transfer_tested = false }), new UTF8Encoding(false));
        // This value is only reached when the write succeeded; a write failure throws instead.
        return 0;
    }

    /// <summary>
    /// PreserveSig makes GetCost hand back its status code as an int instead of raising a
    /// COMException.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("DCB00008-570F-4A9B-8D69-199FDBA5723B")]
    private interface CostManager {
        [PreserveSig]
        int GetCost(out uint cost, IntPtr destination);
    }
}
