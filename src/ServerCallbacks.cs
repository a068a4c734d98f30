/*
 * Bundles a data-returned callback with a parameterless server notification callback.
 */
using System;

public struct ServerCallbacks
{
	public DataTransferCallback dataReturnedCallback;
	public Action serverNotificationCallback;
}
