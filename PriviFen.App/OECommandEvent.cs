/*
 * Event data holding an input command and whether it succeeded.
 */
using PriviFen.Engine;
using System;

namespace PriviFen.App
{
	public class OECommandEvent : EventArgs
	{
		public OEInputCommands Command { get; set; }
		
		public bool IsSuccess { get; set; }
	}
}
