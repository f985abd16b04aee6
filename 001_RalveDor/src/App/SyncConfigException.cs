/*
 * Exception type carrying only a message, for sync configuration errors.
 */
using System;

namespace App
{
	internal sealed class SyncConfigException : Exception
	{
		public SyncConfigException(string message) : base(message)
		{
		}
	}
}
