/*
 * Describes one virtual disk by its path, device key, controller and unit number, and change
 * tracking IDs, and derives a file name and a hash from the path when it is built. Equality and
 * hashing use the identity and change tracking fields and treat null strings as empty. The hash
 * code folds a byte sum into an int through an overlaid struct. IsSameUnit matches a disk against
 * a backup configuration by controller, unit number and device key.
 */
using CommonLogic;
using CommonLogic.Components;
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using Virtualization.ESXi;
using System.Web.Services.Protocols;
using System.Runtime.InteropServices;
using Virtualization;

namespace UraniumVMware
{
    public class ThinDiskInfo
    {
        public string path;
        public string fileName;
        public string diskName;
        public int key;
        public string contentId;
        public string changeId;
        public string oldChangeId;
        public long oldChangeIdDate;
        public string hash;
        public string unitNumber;
        public int controllerKey;
        public string uuid;
        public ThinDiskInfo(string _path, int _key, string _contentId = "", string _changeId = "*", string _diskName = "", string _unitNumber = "", int _controllerKey = -100, string _uuid = "")
        {
            path = _path;
            key = _key;
            contentId = _contentId;
            changeId = _changeId;
            diskName = _diskName;
            // Every new instance starts with this fixed placeholder and a date of 0; neither comes
            // from a constructor argument.
            oldChangeId = "{00000000-0000-0000-0000-000000000000}/-";
            oldChangeIdDate = 0;
            controllerKey = _controllerKey;
            uuid = _uuid;
            try
            {
                // LastIndexOf returns -1 when there is no slash, so Substring(0) keeps the whole
                // path as the name.
                fileName = path.Substring(path.LastIndexOf("/") + 1);
            }
            catch
            {
                fileName = path;
            }
            // Replace swaps every occurrence of the file name. For example, "[ds] vm/disk.vmdk"
            // with diskName "disk-a" hashes "[ds] vm/disk-a_Flat.vmdk". With the default empty
            // diskName, the name is removed instead.
            hash = HashHelper.EncryptMD5standardAlberto((path.Replace(fileName, diskName) + "_Flat.vmdk"), false);
            unitNumber = _unitNumber;
        }

        public override bool Equals(object obj)
        {
            var second = (obj as ThinDiskInfo);
            if (second == null) return false;
            // Null and empty compare as equal in each string field. The hash, unitNumber,
            // controllerKey and uuid fields are not compared.
            if ((second.changeId ?? "") != (changeId ?? "")) return false;
            if ((second.contentId ?? "") != (contentId ?? "")) return false;
            if ((second.diskName ?? "") != (diskName ?? "")) return false;
            if ((second.fileName ?? "") != (fileName ?? "")) return false;
            if (second.key != key) return false;
            if ((second.oldChangeId ?? "") != (oldChangeId ?? "")) return false;
            if (second.oldChangeIdDate != oldChangeIdDate) return false;
            if ((second.path ?? "") != (path ?? "")) return false;
            return true;
        }

        public override int GetHashCode()
        {
            // Hashes a subset of the fields that Equals compares, and null strings concatenate as
            // empty, so equal instances get equal codes. Each non-ASCII character is encoded as
            // '?'. For example, the text "ab" sums to 97 + 98 = 195.
            byte[] buffer = Encoding.ASCII.GetBytes(changeId + contentId + diskName + fileName + key.ToString() + oldChangeIdDate.ToString() + path);
            Int64 res = 0;
            foreach (byte b in buffer)
                res += Convert.ToInt16(b);
            return LongToInteger(res);
        }

        public int LongToInteger(long value)
        {
            // Both fields share offset 0, so LowWord reads the first four bytes of the long, which
            // are its low 32 bits on little-endian hardware.
            var u = new RawDiskValue() { RawValue = value };
            return u.LowWord;
        }

        [StructLayout(LayoutKind.Explicit)]
        private struct RawDiskValue
        {
            [FieldOffset(0)]
            public long RawValue;
            [FieldOffset(0)]
            public int LowWord;
        }

        public static bool IsSameUnit(ThinDiskInfo first, BackupConfiguration second)
        {
            var ckey = second.controllerKey;
            // && binds more loosely than &, so an empty unitNumber returns false before
            // Convert.ToInt32 runs. A non-numeric unitNumber makes it throw FormatException.
            if (first.unitNumber != "" && ckey.Equals(first.controllerKey) & second.unitNumber.Equals(Convert.ToInt32(first.unitNumber)) & second.deviceKey.Equals(first.key))
                return true;
            return false;
        }
    }
}
