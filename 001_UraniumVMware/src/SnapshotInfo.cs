/*
 * Holds a snapshot's name, description, reference and creation time. The values come either from
 * an existing snapshot tree node or from creating a new snapshot and waiting for its task.
 * Creating and removing depend on AppConfig.ServiceContext: its service client starts the task,
 * and its task waiter blocks until the task ends and reads the result. Failed waits are turned
 * into exceptions.
 */
using CommonLogic.Const;
using Microsoft.VisualBasic.CompilerServices;
using System;
using VimApi_60;

public sealed class SnapshotInfo
{
	private string name;
	private string description;
	public ManagedObjectReference snapshotReference;
	public DateTime createTime;
	public SnapshotInfo(VirtualMachineSnapshotTree tree)
	{
		this.name = string.Empty;
		this.description = string.Empty;
		this.snapshotReference = null;
		this.createTime = default(DateTime);
		this.name = tree.name;
		this.description = tree.description;
		this.snapshotReference = tree.snapshot;
		try
		{
			// If reading createTime throws, or gives zero ticks, the catch sets the time to seven
			// days before now, so the object does not keep the default time.
			this.createTime = tree.createTime;
			if (this.createTime.Ticks == 0L)
			{
				throw new Exception();
			}
		}
		catch (Exception ex)
		{
			ProjectData.SetProjectError(ex);
			this.createTime = DateTime.Now.AddDays(-7.0);
			ProjectData.ClearProjectError();
		}
	}

	public SnapshotInfo(ManagedObjectReference virtualMachine, string snapshotName, string snapshotDescription, bool memory, bool quiesce, bool rethrowPlain = false)
	{
		this.name = string.Empty;
		this.description = string.Empty;
		this.snapshotReference = null;
		this.createTime = default(DateTime);
		// The task is started outside the try, so an error while starting it is thrown unchanged.
		// Only errors while waiting are translated below.
		ManagedObjectReference task = AppConfig.ServiceContext.ServiceClient.GetService().CreateSnapshot_Task(virtualMachine, snapshotName, snapshotDescription, memory, quiesce);
		try
		{
			AppConfig.ServiceContext.TaskWaiter.WaitForTask(task);
		}
		catch (Exception ex)
		{
			ProjectData.SetProjectError(ex);
			// With rethrowPlain the failure is logged as a message and rethrown as a plain
			// Exception. Otherwise it is logged as an alert and becomes a VimException with the
			// SNAPSHOT backup error code.
			if (rethrowPlain)
			{
				CommonLogic.Components.Logger.message(StringTable.ni(-651293599) + ex.Message, ServiceEvent.Unknown, string.Empty);
				throw new Exception(ex.Message);
			}
			CommonLogic.Components.Logger.alert(StringTable.ni(-651293599) + ex.Message, ServiceEvent.Unknown, string.Empty);
			throw new VimException((int)AbortSettings.BackupErrorCode.SNAPSHOT, ex.Message, true);
		}
		this.name = snapshotName;
		this.description = snapshotDescription;
		// The new snapshot's reference is read from a property of the finished task, only after
		// the wait succeeded.
		this.snapshotReference = (ManagedObjectReference)AppConfig.ServiceContext.TaskWaiter.GetProperty(task, StringTable.ni(-651293624));
		CommonLogic.Components.Logger.message(StringTable.ni(-651293642) + this.name.ToString() + StringTable.ni(-651293658) + this.snapshotReference.Value + StringTable.ni(-651293672) + this.description, ServiceEvent.Unknown, string.Empty);
	}

	public string GetName()
	{
		return this.name;
	}

	public ManagedObjectReference GetSnapshotReference()
	{
		return this.snapshotReference;
	}

	public void RemoveSnapshot()
	{
		ManagedObjectReference task = AppConfig.ServiceContext.ServiceClient.GetService().RemoveSnapshot_Task(this.snapshotReference, false, false, false);
		try
		{
			// A failed removal is rethrown as a VimException with the SNAPSHOT error code.
			AppConfig.ServiceContext.TaskWaiter.WaitForTask(task);
		}
		catch (Exception ex)
		{
			ProjectData.SetProjectError(ex);
			throw new VimException((int)AbortSettings.BackupErrorCode.SNAPSHOT, ex.Message, true);
		}
	}
}
