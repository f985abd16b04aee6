/*
 * InvalidOperationException subtype carrying only a message, for invalid sync state.
 */
using System;

namespace App
{
	internal sealed class SyncStateException : InvalidOperationException
	{
		public SyncStateException(string message) : base(message)
		{
		}
	}
}
