/*
 * Settings used to launch a game on a machine. The constructor fills in size limits, file types
 * and save-state defaults.
 */
using PriviFen.Engine;
using System;
using System.Collections.Generic;

namespace PriviFen.App
{
	public class OELaunchArguments
	{
		public IOEMachine Machine { get; set; }

		public string Arguments { get; set; }

		public string BundledGamePath { get; set; }

		public string BundledGameName { get; set; }

		public string[] GameFileTypes { get; set; }

		public string SaveStateFileDecription { get; set; }

		public string SaveStateFileType { get; set; }

		public UInt64 MaximumCompressedGameSize { get; set; }

		public UInt64 MaximumGameSize { get; set; }

		public Dictionary<string, string> EnvironmentVariables { get; set; }
	
		public OELaunchArguments()
		{
			MaximumCompressedGameSize = 2097152; //2 megabytes
			MaximumGameSize = 10485760; // 10 megabytes
			// The extensions include the leading dot.
			GameFileTypes = new string[] { ".zip", ".bin", ".dat" };
			SaveStateFileType = ".xss";
			SaveStateFileDecription = "Save State";
			// The dictionary starts empty, not null, so callers can add entries straight away.
			EnvironmentVariables = new Dictionary<string, string>();
		}
	}
}
