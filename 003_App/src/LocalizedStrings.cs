[System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), System.Diagnostics.DebuggerNonUserCode]
    internal sealed class LocalizedStrings {
        private static global::System.Resources.ResourceManager resourceManager;
        
        private static global::System.Globalization.CultureInfo resourceCulture;

        internal LocalizedStrings() {
        }

        internal static global::System.Resources.ResourceManager GetResourceManager() {
            if (object.ReferenceEquals(LocalizedStrings.resourceManager, null)) {
                global::System.Resources.ResourceManager manager = new global::System.Resources.ResourceManager(ResourceLookup.con(-925693906), typeof(LocalizedStrings).Assembly);
                LocalizedStrings.resourceManager = manager;
            }
            return LocalizedStrings.resourceManager;
        }

        internal static global::System.Globalization.CultureInfo
            GetResourceCulture() {
                return LocalizedStrings.resourceCulture;
            }

        internal static void
        SetResourceCulture(global::System.Globalization.CultureInfo value) {
                LocalizedStrings.resourceCulture = value;
            }
        internal static string GetMessage01() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925693903), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage02() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925693839), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage03() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925693032), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage04() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925692990), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage05() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925692930), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage06() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925693150), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage07() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925693096), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage08() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925693302), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage09() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925693263), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage10() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925693231), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage11() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925693194), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage12() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925693420), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage13() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925693385), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage14() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925693365), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage15() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925693333), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage16() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694584), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage17() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694529), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage18() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694494), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage19() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694712), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage20() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694670), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage21() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694625), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage22() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694597), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage23() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694818), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage24() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694799), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage25() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694756), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage26() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694727), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage27() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694940), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage28() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694912), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage29() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694875), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage30() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694856), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage31() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694047), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage32() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694006), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage33() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925693966), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage34() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694171), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage35() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694133), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage36() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694090), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage37() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694327), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage38() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694295), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage39() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694253), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage40() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694459), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage41() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694430), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage42() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694386), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage43() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925694353), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage44() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695592), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage45() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695554), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage46() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695525), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage47() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695494), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage48() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695714), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage49() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695688), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage50() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695655), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage51() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695868), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage52() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695834), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage53() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695805), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage54() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695768), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage55() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695988), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage56() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695956), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage57() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695911), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage58() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695879), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage59() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695080), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage60() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695041), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage61() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695002), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage62() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695220), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage63() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695170), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage64() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695127), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage65() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695336), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage66() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695296), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage67() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695253), LocalizedStrings.resourceCulture);
        }
        
        internal static string GetMessage68() {
            return LocalizedStrings.GetResourceManager().GetString(ResourceLookup.con(-925695460), LocalizedStrings.resourceCulture);
        }
    }
