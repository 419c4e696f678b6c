/*
 * Wraps a LocalizedMethodFault, using its localized message as text and keeping the inner fault.
 */
using System;
using VimApi_60;

public sealed class MethodFaultException : ApplicationException
{
	public MethodFault Fault;
	public MethodFaultException(LocalizedMethodFault fault) : base(fault.localizedMessage)
	{
		this.Fault = fault.fault;
	}
}
