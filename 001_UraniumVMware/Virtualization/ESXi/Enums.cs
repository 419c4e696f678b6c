using System;

namespace Virtualization.ESXi
{
    /// <summary>Disk controller of a backed-up disk (the code spells some kinds two ways).</summary>
    public enum ControllerType
    {
        Unknown = 0,
        Ide = 1,
        IDE = Ide,
        BusLogic = 2,
        LsiLogic = 3,
        LsiLogicSas = 4,
        LsiLogicSAS = LsiLogicSas,
        ParaVirtual = 5,
        VMwareParavirtual = ParaVirtual
    }

    public enum BackupType { Full, Incremental, ChangeTracking }

    /// <summary>What a disk is opened for.</summary>
    public enum Operation { Backup, Incremental, Restore, Recover }

    public static partial class MultipartVirtualDisk
    {
        /// <summary>Extension of the file holding a backed-up disk's BackupConfiguration.</summary>
        public const string ExtraFileExtension = ".thd-xml";
    }

    public partial class ClassEventArgs : EventArgs
    {
        public long bytesDone;
    }
}
