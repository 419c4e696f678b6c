/*
 * Wraps one VIM SOAP session. Connect builds the VimService, fetches the service content and logs
 * in; Disconnect logs out and releases it. The reference getters, GetHostInfo and GetDatastores
 * all read the service content, so they need a prior Connect. GetHostInfo and GetDatastores walk
 * the same three-level inventory from the root folder through
 * AppConfig.ServiceContext.TaskWaiter.GetProperty. GetHostInfo sums CPU counts across every item
 * reached, and GetDatastores lists free and total space per item.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Web.Services.Protocols;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using VimApi_60;
using CommonLogic.Objects;
using CommonLogic;

public sealed partial class VimConnection
{
    private VimApi_60.ManagedObjectReference serviceInstanceRef;
    private VimApi_60.VimService service;
    private ServiceContent serviceContent;
    /// <summary>
    /// Set to Disconnected by the constructor and Disconnect, and to Connected by Connect.
    /// </summary>
    private ConnectionState state;
    public string ServerUrl;
    public string Username;
    public string Password;
    private string userAgent;
    public VimConnection()
    {
        this.ServerUrl = string.Empty;
        this.Username = string.Empty;
        this.Password = string.Empty;
        this.userAgent = StringTable.Get(-651287695);
        this.state = ConnectionState.Disconnected;
        // ServicePointManager's callback is static, so this applies to every HTTPS request in the
        // process, not just this connection.
        ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(VimConnection.ValidateServerCertificate);
        this.serviceInstanceRef = new VimApi_60.ManagedObjectReference();
        // The type and Value of the service instance reference come from the same table entry.
        this.serviceInstanceRef.type = StringTable.Get(-651287726);
        this.serviceInstanceRef.Value = StringTable.Get(-651287726);
    }
    public ConnectionState GetState()
    {
        return this.state;
    }
    public VimApi_60.ManagedObjectReference GetServiceInstanceRef()
    {
        return this.serviceInstanceRef;
    }
    public ServiceContent GetServiceContent()
    {
        return this.serviceContent;
    }
    public VimApi_60.VimService GetService()
    {
        return this.service;
    }
    /// <summary>
    /// Null until Connect has filled serviceContent, so calling this first throws a
    /// NullReferenceException.
    /// </summary>
    public VimApi_60.ManagedObjectReference GetPropertyCollector()
    {
        return this.serviceContent.propertyCollector;
    }
    public VimApi_60.ManagedObjectReference GetRootFolder()
    {
        return this.serviceContent.rootFolder;
    }
    public HostInfo GetHostInfo()
    {
        HostInfo hostInfo = new HostInfo();
        // First of three nested levels: enumerate the root folder's collection, read one reference
        // from each element, then enumerate that reference's collection.
        IEnumerator enumerator = ((IEnumerable)AppConfig.ServiceContext.TaskWaiter.GetProperty(this.GetRootFolder(), StringTable.Get(-651287748))).GetEnumerator();
        {
            while (enumerator.MoveNext())
            {
                object current = RuntimeHelpers.GetObjectValue(enumerator.Current);
                VimApi_60.ManagedObjectReference managedObjectReference = (VimApi_60.ManagedObjectReference)AppConfig.ServiceContext.TaskWaiter.GetProperty((VimApi_60.ManagedObjectReference)current, StringTable.Get(-651287766));
                IEnumerator enumerator2 = ((IEnumerable)AppConfig.ServiceContext.TaskWaiter.GetProperty(managedObjectReference, StringTable.Get(-651287748))).GetEnumerator();
                {
                    while (enumerator2.MoveNext())
                    {
                        object current2 = RuntimeHelpers.GetObjectValue(enumerator2.Current);
                        IEnumerator enumerator3 = ((IEnumerable)AppConfig.ServiceContext.TaskWaiter.GetProperty((VimApi_60.ManagedObjectReference)current2, StringTable.Get(-651287781))).GetEnumerator();
                        {
                            while (enumerator3.MoveNext())
                            {
                                object current3 = RuntimeHelpers.GetObjectValue(enumerator3.Current);
                                HostHardwareInfo hostHardwareInfo = (HostHardwareInfo)AppConfig.ServiceContext.TaskWaiter.GetProperty((VimApi_60.ManagedObjectReference)current3, StringTable.Get(-651287794));
                                // Checked adds throw OverflowException rather than wrap. Example:
                                // two items with 8 and 16 cores give coreCount 24.
                                hostInfo.cpu.coreCount = checked(hostInfo.cpu.coreCount + hostHardwareInfo.cpuInfo.numCpuCores);
                                hostInfo.cpu.cpuCount = checked(hostInfo.cpu.cpuCount + hostHardwareInfo.cpuInfo.numCpuPackages);
                                hostInfo.cpu.threadCount = checked(hostInfo.cpu.threadCount + hostHardwareInfo.cpuInfo.numCpuThreads);
                            }
                        }
                    }
                }
            }
        }
        return hostInfo;
    }
    public void Connect()
    {
        this.service = new VimService();
        // An empty WebProxy gives the service an explicit proxy object in place of the system
        // default.
        this.service.Proxy = new WebProxy();
        this.service.Url = this.ServerUrl;
        // 600000 ms, ten minutes per SOAP call.
        this.service.Timeout = 60000 * 10;
        // Keeps cookies the server returns, so later calls on this service carry the session that
        // Login opens.
        this.service.CookieContainer = new CookieContainer();
        this.service.UserAgent = this.userAgent;
        // Must come first, because Login needs the sessionManager reference held in this content.
        this.serviceContent = this.service.RetrieveServiceContent(this.serviceInstanceRef);
        // With no session manager, login is skipped, yet the state still becomes Connected.
        if (this.serviceContent.sessionManager != null)
        {
            this.service.Login(this.serviceContent.sessionManager, this.Username, this.Password, null);
        }
        this.state = ConnectionState.Connected;
    }
    public void Disconnect()
    {
        // Both guards make repeated calls harmless: after the first call, service and
        // serviceContent are null and only the state is reset.
        if (!Information.IsNothing(this.service))
        {
            if (!Information.IsNothing(this.serviceContent))
            {
                this.service.Logout(this.serviceContent.sessionManager);
            }
            this.service.Dispose();
            this.service = null;
        }
        this.serviceContent = null;
        this.state = ConnectionState.Disconnected;
    }
    public List<ProgressInfo> GetDatastores()
    {
        List<ProgressInfo> datastores = new List<ProgressInfo>();
        IEnumerator enumerator = ((IEnumerable)AppConfig.ServiceContext.TaskWaiter.GetProperty(this.GetRootFolder(), StringTable.Get(-651287748))).GetEnumerator();
        {
            while (enumerator.MoveNext())
            {
                object current = RuntimeHelpers.GetObjectValue(enumerator.Current);
                VimApi_60.ManagedObjectReference managedObjectReference = (VimApi_60.ManagedObjectReference)AppConfig.ServiceContext.TaskWaiter.GetProperty((VimApi_60.ManagedObjectReference)current, StringTable.Get(-651287766));
                IEnumerator enumerator2 = ((IEnumerable)AppConfig.ServiceContext.TaskWaiter.GetProperty(managedObjectReference, StringTable.Get(-651287748))).GetEnumerator();
                {
                    while (enumerator2.MoveNext())
                    {
                        object current2 = RuntimeHelpers.GetObjectValue(enumerator2.Current);
                        // Same first two levels as GetHostInfo, but the innermost collection is
                        // read from a different property.
                        IEnumerator enumerator3 = ((IEnumerable)AppConfig.ServiceContext.TaskWaiter.GetProperty((VimApi_60.ManagedObjectReference)current2, StringTable.Get(-651287807))).GetEnumerator();
                        {
                            while (enumerator3.MoveNext())
                            {
                                object current3 = RuntimeHelpers.GetObjectValue(enumerator3.Current);
                                ProgressInfo datastore = new ProgressInfo();
                                datastore.Description = Conversions.ToString(AppConfig.ServiceContext.TaskWaiter.GetProperty((VimApi_60.ManagedObjectReference)current3, StringTable.Get(-651287823)));
                                DatastoreInfo datastoreInfo = (DatastoreInfo)AppConfig.ServiceContext.TaskWaiter.GetProperty((VimApi_60.ManagedObjectReference)current3, StringTable.Get(-651287836));
                                // BytesDone holds free space and BytesTotal holds capacity.
                                // Example: 40 GB free of 100 GB gives BytesDone 40 GB and
                                // BytesTotal 100 GB.
                                datastore.BytesDone = datastoreInfo.freeSpace;
                                datastore.BytesTotal = Conversions.ToLong(AppConfig.ServiceContext.TaskWaiter.GetProperty((VimApi_60.ManagedObjectReference)current3, "summary.capacity"));
                                datastores.Add(datastore);
                            }
                        }
                    }
                }
            }
        }
        return datastores;
    }
    [DebuggerStepThrough]
    private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
        // Accepts a certificate only when the SSL policy check reports no errors at all.
        return sslPolicyErrors == SslPolicyErrors.None;
    }
}
