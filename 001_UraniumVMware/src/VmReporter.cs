using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

public sealed class VmReporter
{
    private enum HostState
    {
        Unknown = -1,
        Connected = 0,
        Disconnected = 1,
        NotResponding = 2
    }

    private enum VmState
    {
        Unknown = -1,
        PoweredOn = 0,
        PoweredOff = 1,
        Suspended = 2,
        PoweredOnWithSnapshots = 3,
        PoweredOffWithSnapshots = 4,
        SuspendedWithSnapshots = 5
    }

    public VmReporter()
    {
    }

    private string EscapeField(string a)
    {
        string @as = a;
        @as = @as.Replace(StringTable.ni(-651290157), StringTable.ni(-651290165));
        @as = @as.Replace(StringTable.ni(-651286939), StringTable.ni(-651290178));
        @as = @as.Replace(StringTable.ni(-651287958), StringTable.ni(-651290190));
        @as = @as.Replace(StringTable.ni(-651281275), StringTable.ni(-651290202));
        return @as;
    }

    public VimApi_60.ManagedObjectReference FindAncestorReference(VimApi_60.ManagedObjectReference a)
    {
        VimApi_60.ManagedObjectReference @as =
            (VimApi_60.ManagedObjectReference) AppConfig.ServiceContext.Service.GetProperty(a, StringTable.ni(-651283564));
        do
        {
            @as = (VimApi_60.ManagedObjectReference) AppConfig.ServiceContext.Service.GetProperty(@as, StringTable.ni(-651283564));
        } while (!@as.type.Equals(StringTable.ni(-651286809)));
        return @as;
    }

    private HostState GetHostState(VimApi_60.ManagedObjectReference a)
    {
        HostState state;
        try
        {
            string by = AppConfig.ServiceContext.Service.GetProperty(a, StringTable.ni(-651290211)).ToString();
            if (Operators.CompareString(by, StringTable.ni(-651290249), false) == 0)
            {
                return HostState.NotResponding;
            }

            if (Operators.CompareString(by, StringTable.ni(-651290265), false) == 0)
            {
                return HostState.Connected;
            }

            if (Operators.CompareString(by, StringTable.ni(-651290286), false) == 0)
            {
                return HostState.Disconnected;
            }
        }
        catch (Exception @do)
        {
            ProjectData.SetProjectError(@do);
            state = HostState.Disconnected;
            ProjectData.ClearProjectError();
            return state;
        }

        return HostState.Unknown;
    }

    private VmState GetVmState(VimApi_60.ManagedObjectReference a)
    {
        SnapshotItemList @as = new SnapshotItemList();
        VimApi_60.VirtualMachineSnapshotInfo by =
            (VimApi_60.VirtualMachineSnapshotInfo) AppConfig.ServiceContext.Service.GetProperty(a, StringTable.ni(-651290306));
        if (by != null)
        {
            @as.Add(by.rootSnapshotList[0]);
            for (VimApi_60.VirtualMachineSnapshotTree[] @do = by.rootSnapshotList[0].childSnapshotList;
                @do != null;
                @do = @do[0].childSnapshotList)
            {
                @as.Add(@do[0]);
            }
        }

        string @if = AppConfig.ServiceContext.Service.GetProperty(a, StringTable.ni(-651290319)).ToString();
        if (Operators.CompareString(@if, StringTable.ni(-651290346), false) == 0)
        {
            if (@as.Count > 0)
            {
                return VmState.PoweredOnWithSnapshots;
            }

            return VmState.PoweredOn;
        }

        if (Operators.CompareString(@if, StringTable.ni(-651290361), false) == 0)
        {
            if (@as.Count > 0)
            {
                return VmState.SuspendedWithSnapshots;
            }

            return VmState.Suspended;
        }

        if (Operators.CompareString(@if, StringTable.ni(-651290377), false) == 0)
        {
            if (@as.Count > 0)
            {
                return VmState.PoweredOffWithSnapshots;
            }

            return VmState.PoweredOff;
        }

        return VmState.Unknown;
    }

    private int GetDiskKind(VimApi_60.VirtualDisk a)
    {
        object @as = a.backing;
        object @do = NewLateBinding.LateGet(@as, null, StringTable.ni(-651290393), new object[0], null, null, null);
        string @if = StringTable.ni(-651290410);
        object[] by = new object[1];
        by[0] = StringTable.ni(-651290423);
        if (Conversions.ToBoolean(NewLateBinding.LateGet(@do, null, @if, by, null, null, null)))
        {
            return 0;
        }

        return 1;
    }

    public void WriteInventoryReport()
    {
        ArrayList hosts;
        ConsoleFileLogger.WriteLogLine(StringTable.ni(-651290441));
        hosts = AppConfig.ServiceContext.Service.GetPropertyPairs(null, StringTable.ni(-651290451));
        foreach (object item in hosts)
        {
            object pair = RuntimeHelpers.GetObjectValue(item);
            object hostRef = NewLateBinding.LateIndexGet(pair, new object[] { 0 }, null);
            object vms = RuntimeHelpers.GetObjectValue(AppConfig.ServiceContext.Service.GetProperty(
                (VimApi_60.ManagedObjectReference) hostRef, StringTable.ni(-651290470)));
            if (vms == null)
            {
                continue;
            }

            if (Operators.ConditionalCompareObjectEqual(
                NewLateBinding.LateGet(vms, null, StringTable.ni(-651290477), new object[0], null, null, null), 0, false))
            {
                continue;
            }

            VimApi_60.ManagedObjectReference datacenter = FindAncestorReference(
                (VimApi_60.ManagedObjectReference) NewLateBinding.LateIndexGet(vms, new object[] { 0 }, null));
            string vmData = string.Empty;
            foreach (VimApi_60.ManagedObjectReference vm in (IEnumerable) vms)
            {
                string vmName = Conversions.ToString(AppConfig.ServiceContext.Service.GetProperty(vm, StringTable.ni(-651290492)));
                if (vmName == null)
                {
                    continue;
                }

                vmData = vmData + EscapeField(vmName) + StringTable.ni(-651281275);
                vmData = vmData + EscapeField(Conversions.ToString((int) GetVmState(vm))) + StringTable.ni(-651281275);
                string diskData = string.Empty;
                foreach (VimApi_60.VirtualDevice device in (IEnumerable) AppConfig.ServiceContext.Service.GetProperty(vm, StringTable.ni(-651284054)))
                {
                    if (device is VimApi_60.VirtualDisk)
                    {
                        object backing = device.backing;
                        while (NewLateBinding.LateGet(backing, null, StringTable.ni(-651283564), new object[0], null, null, null) != null)
                        {
                            backing = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(backing, null, StringTable.ni(-651283564), new object[0], null, null, null));
                        }

                        diskData = Conversions.ToString(Operators.AddObject(diskData, Operators.ConcatenateObject(Operators.ConcatenateObject(
                            EscapeField(Conversions.ToString(NewLateBinding.LateGet(backing, null, StringTable.ni(-651283575), new object[0], null, null, null)))
                            + StringTable.ni(-651281275) + Conversions.ToString(GetDiskKind((VimApi_60.VirtualDisk) device)) + StringTable.ni(-651281275),
                            AppConfig.ServiceContext.Service.GetProperty(vm, StringTable.ni(-651290116))), StringTable.ni(-651281275))));
                    }
                }

                string datacenterKey = EscapeField(AppConfig.ServiceContext.Service.GetProperty(datacenter, StringTable.ni(-651287823)).ToString())
                    + StringTable.ni(-651281275) + EscapeField(datacenter.Value);
                string vmKey = StringTable.ni(-651290510) + EscapeField(vmName);
                ReportWriter.WriteRecord(datacenterKey, vmKey, diskData.Trim('|'));
            }

            string hostKey = EscapeField(AppConfig.ServiceContext.Service.GetProperty(datacenter, StringTable.ni(-651287823)).ToString())
                + StringTable.ni(-651281275) + EscapeField(datacenter.Value);
            string hostRecord = string.Concat(
                EscapeField(Conversions.ToString(NewLateBinding.LateIndexGet(pair, new object[] { 1 }, null))),
                StringTable.ni(-651281275),
                EscapeField(Conversions.ToString(NewLateBinding.LateGet(hostRef, null, StringTable.ni(-651290525), new object[0], null, null, null))),
                StringTable.ni(-651281275),
                EscapeField(Conversions.ToString((int) GetHostState((VimApi_60.ManagedObjectReference) hostRef))));
            ReportWriter.WriteRecord(hostKey, hostRecord, vmData.Trim('|'));
        }

        try
        {
            CommonLogic.Objects.HostInfo host = AppConfig.ServiceContext.Connection.GetHostInfo();
            Console.WriteLine(StringTable.ni(-651290537) + host.ToCypherString());
        }
        catch (Exception expr_4DE)
        {
            ProjectData.SetProjectError(expr_4DE);
            ProjectData.ClearProjectError();
        }
    }

    public void WriteDiskReport()
    {
        ArrayList hosts;
        ConsoleFileLogger.WriteLogLine(StringTable.ni(-651290547));
        hosts = AppConfig.ServiceContext.Service.GetPropertyPairs(null, StringTable.ni(-651290451));
        foreach (object item in hosts)
        {
            object pair = RuntimeHelpers.GetObjectValue(item);
            object hostRef = NewLateBinding.LateIndexGet(pair, new object[] { 0 }, null);
            string text = string.Empty;
            VimApi_60.ManagedObjectReference[] datastores = (VimApi_60.ManagedObjectReference[])
                AppConfig.ServiceContext.Service.GetProperty((VimApi_60.ManagedObjectReference) hostRef, StringTable.ni(-651287807));
            for (int i = 0; datastores != null && i < datastores.Length; i = checked(i + 1))
            {
                VimApi_60.ManagedObjectReference datastore = datastores[i];
                text = string.Concat(
                    text,
                    EscapeField(Conversions.ToString(AppConfig.ServiceContext.Service.GetProperty(datastore, StringTable.ni(-651290557)))),
                    StringTable.ni(-651281275),
                    EscapeField(datastore.Value),
                    StringTable.ni(-651290573),
                    EscapeField(Conversions.ToString(AppConfig.ServiceContext.Service.GetProperty(datastore, StringTable.ni(-651290581)))),
                    StringTable.ni(-651281275));
            }

            VimApi_60.ManagedObjectReference ancestor = FindAncestorReference((VimApi_60.ManagedObjectReference) hostRef);
            string text3 = EscapeField(Conversions.ToString(AppConfig.ServiceContext.Service.GetProperty(ancestor, StringTable.ni(-651287823))))
                + StringTable.ni(-651281275) + EscapeField(ancestor.Value);
            string text4 = string.Concat(
                EscapeField(Conversions.ToString(NewLateBinding.LateIndexGet(pair, new object[] { 1 }, null))),
                StringTable.ni(-651281275),
                EscapeField(Conversions.ToString(NewLateBinding.LateGet(hostRef, null, StringTable.ni(-651290525), new object[0], null, null, null))),
                StringTable.ni(-651281275),
                EscapeField(Conversions.ToString((int) GetHostState((VimApi_60.ManagedObjectReference) hostRef))));
            ReportWriter.WriteRecord(text3, text4, text.Trim('|'));
        }
    }

    public void WriteHostHeader()
    {
        ReportWriter.WriteRecord(EscapeField(StringTable.ni(-651290604)), EscapeField(AppConfig.ServiceContext.Connection.GetServiceContent().about.version), EscapeField(AppConfig.ServiceContext.Connection.GetServiceContent().about.build));
    }
}

[StandardModule]
[DebuggerNonUserCode]
[HideModuleName]
[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
internal sealed class LocalizedStrings
{
    private static ResourceManager resourceManager;

    private static CultureInfo resourceCulture;

    internal static ResourceManager GetResourceManager()
    {
        if (ReferenceEquals(resourceManager, null))
        {
            ResourceManager a = new ResourceManager(StringTable.ni(-651288824), typeof(LocalizedStrings).Assembly);
            resourceManager = a;
        }

        return resourceManager;
    }

    internal static CultureInfo GetCulture()
    {
        return resourceCulture;
    }

    internal static void SetCulture(CultureInfo a)
    {
        resourceCulture = a;
    }
}

public sealed class StringPair
{
    public string Key;
    public string Value;

    public StringPair()
    {
        Key = string.Empty;
        Value = string.Empty;
        Key = string.Empty;
        Value = string.Empty;
    }

    public StringPair(string a, string @as)
    {
        Key = string.Empty;
        Value = string.Empty;
        Key = a;
        Value = @as;
    }
}

public sealed class ServiceContext
{
    public VimConnection Connection;
    public PropertyReader Service;
    public VimConnection ServiceClient { get { return Connection; } }
    public PropertyReader TaskWaiter { get { return Service; } }

    public ServiceContext()
    {
        Connection = new VimConnection();
        Service = new PropertyReader(Connection);
    }
}

internal static class ArrayHelpers
{
    public static bool AreIntArraysEqual(int[] a, int[] @as)
    {
        if (a == @as)
        {
            return true;
        }

        if (a == null || @as == null)
        {
            return false;
        }

        if (a.Length != @as.Length)
        {
            return false;
        }

        for (int by = 0; by < a.Length; by++)
        {
            if (a[by] != @as[by])
            {
                return false;
            }
        }

        return true;
    }
}
