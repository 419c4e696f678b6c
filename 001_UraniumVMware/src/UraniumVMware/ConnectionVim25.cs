namespace UraniumVMware
{
   using System;
   using System.Net;
   using System.Net.Security;
   using System.Security.Cryptography.X509Certificates;
   
   using VimApi_55;

   /// <exclude/>
   public sealed partial class ConnectionVim25
   {
      private ManagedObjectReference serviceInstance;
      private VimApi_55.VimService vimService;
      private ServiceContent serviceContent;
      private ConnectionState connectionState;
      public string ServerUrl;
      public string UserName;
      public string Password;
      private string userAgent;

      ///<exclude/>
      public ConnectionVim25()
      {
         this.ServerUrl = string.Empty;
         this.UserName = string.Empty;
         this.Password = string.Empty;
         this.userAgent = "BranoTec.VMAPI/1.0";
         connectionState = ConnectionState.Disconnected;
         ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(
            (sender, certificate, chain, sslPolicyErrors) => Convert.ToBoolean(CertificateValidator.Validate(sender, certificate, chain, sslPolicyErrors)));
         this.serviceInstance = new ManagedObjectReference();
         this.serviceInstance.type = "ServiceInstance";
         this.serviceInstance.Value = "ServiceInstance";
      }
      
      ///<exclude/>
      public ConnectionState GetState()
      {
         return connectionState;
      }

      ///<exclude/>
      public ManagedObjectReference GetServiceRef()
      {
         return serviceInstance;
      }

      ///<exclude/>
      public ServiceContent GetServiceContent()
      {
         return serviceContent;
      }

      ///<exclude/>
      public VimApi_55.VimService GetClient()
      {
         return vimService;
      }

      ///<exclude/>
      public ManagedObjectReference GetPropertyCollector()
      {
         return serviceContent.propertyCollector;
      }

      ///<exclude/>
      public ManagedObjectReference GetRootFolder()
      {
         return serviceContent.rootFolder;
      }

      ///<exclude/>
      public void Connect()
      {
         vimService = new VimApi_55.VimService();
         vimService.Proxy = new WebProxy();
         vimService.Url = this.ServerUrl;
         vimService.Timeout = (30 * 1000) * 20; // 10 minutes - default is 100 seconds, which is too short.
         vimService.CookieContainer = new CookieContainer();
         vimService.UserAgent = this.userAgent;
         serviceContent = vimService.RetrieveServiceContent(serviceInstance);
         if (serviceContent.sessionManager != null)
         {
            vimService.Login(serviceContent.sessionManager, UserName, Password, null);
         }
         connectionState = ConnectionState.Connected;
      }

      ///<exclude/>
      public void Disconnect()
      {
         vimService.Logout(serviceContent.sessionManager);
         vimService.Dispose();
         vimService = null;
         serviceContent = null;
         connectionState = ConnectionState.Disconnected;
      }
   }
}
