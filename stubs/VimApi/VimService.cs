// Stand-in for the vSphere SDK SOAP proxy VimService (VimApi_60): the calls the code makes, answered
// in-process by the stand-in ESXi host (stubs/EsxiHost) found from Url. Faults come as SoapException
// with the messages a real host gives and a detail element naming the fault type.
using System;
using System.Net;
using System.Web.Services.Protocols;
using EsxiStandIn;

namespace VimApi_60
{
    public class VimService : IDisposable
    {
        public string Url;
        public IWebProxy Proxy;
        public int Timeout;
        public CookieContainer CookieContainer;
        public string UserAgent;
        private bool loggedIn;

        private EsxiHost Host()
        {
            return EsxiHost.ForUrl(Url);
        }

        private EsxiHost Session()
        {
            if (!loggedIn)
            {
                throw EsxiHost.Fault("NotAuthenticated", "The session is not authenticated.");
            }
            return Host();
        }

        public ServiceContent RetrieveServiceContent(ManagedObjectReference _this)
        {
            return Host().ServiceContent();
        }

        public object Login(ManagedObjectReference _this, string userName, string password, string locale)
        {
            Host().CheckLogin(userName, password);
            loggedIn = true;
            return userName;
        }

        public void Logout(ManagedObjectReference _this)
        {
            loggedIn = false;
        }

        public void Dispose()
        {
            loggedIn = false;
        }

        public ObjectContent[] RetrieveProperties(ManagedObjectReference _this, PropertyFilterSpec[] specSet)
        {
            return Session().RetrieveProperties(specSet[0]);
        }

        public ManagedObjectReference CreateSnapshot_Task(ManagedObjectReference _this, string name, string description, bool memory, bool quiesce)
        {
            return Session().RunTask(_this, delegate { return Host().CreateSnapshot(_this, name, description); });
        }

        public ManagedObjectReference RemoveSnapshot_Task(ManagedObjectReference _this, bool removeChildren, bool consolidate, bool consolidateSpecified)
        {
            return Session().RunTask(_this, delegate { Host().RemoveSnapshot(_this); return null; });
        }

        public ManagedObjectReference ReconfigVM_Task(ManagedObjectReference _this, VirtualMachineConfigSpec spec)
        {
            return Session().RunTask(_this, delegate { Host().Reconfigure(_this, spec); return null; });
        }

        public DiskChangeInfo QueryChangedDiskAreas(ManagedObjectReference _this, ManagedObjectReference snapshot, int deviceKey, long startOffset, string changeId)
        {
            return Session().QueryChangedDiskAreas(_this, snapshot, deviceKey, startOffset, changeId);
        }

        public void RefreshStorageInfo(ManagedObjectReference _this)
        {
            Session().Vm(_this);
        }

        public void RefreshDatastoreStorageInfo(ManagedObjectReference _this)
        {
            Session();
        }

        public void MakeDirectory(ManagedObjectReference _this, string name, ManagedObjectReference datacenter, bool createParentDirectories, bool createParentDirectoriesSpecified)
        {
            Session().MakeDirectory(name);
        }

        public ManagedObjectReference DeleteDatastoreFile_Task(ManagedObjectReference _this, string name, ManagedObjectReference datacenter)
        {
            return Session().RunTask(_this, delegate { Host().DeleteDatastoreFile(name); return null; });
        }

        public ManagedObjectReference Destroy_Task(ManagedObjectReference _this)
        {
            return Session().RunTask(_this, delegate { Host().Destroy(_this); return null; });
        }

        public void UnregisterVM(ManagedObjectReference _this)
        {
            Session().Unregister(_this);
        }

        public ManagedObjectReference RegisterVM_Task(ManagedObjectReference _this, string path, string name, bool asTemplate, ManagedObjectReference pool, ManagedObjectReference host)
        {
            return Session().RunTask(_this, delegate { return Host().Register(path, name); });
        }

        public ManagedObjectReference SearchDatastore_Task(ManagedObjectReference _this, string datastorePath, HostDatastoreBrowserSearchSpec searchSpec)
        {
            return Session().RunTask(_this, delegate { return Host().Search(datastorePath, searchSpec); });
        }

        public void ShutdownGuest(ManagedObjectReference _this)
        {
            Session().SetPower(_this, "poweredOff");
        }

        public ManagedObjectReference PowerOffVM_Task(ManagedObjectReference _this)
        {
            return Session().RunTask(_this, delegate { Host().SetPower(_this, "poweredOff"); return null; });
        }

        public ManagedObjectReference PowerOnVM_Task(ManagedObjectReference _this, ManagedObjectReference host)
        {
            return Session().RunTask(_this, delegate { Host().SetPower(_this, "poweredOn"); return null; });
        }
    }
}
