// Stand-in for the hidden resource strings RestoreJob reads (ResourceStrings.Get): a placeholder
// built from the id, no decoding.
namespace UraniumVMware
{
    internal static class ResourceStrings
    {
        public static string Get(int id)
        {
            return "res_" + id;
        }
    }
}
