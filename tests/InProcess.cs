using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

/// <summary>Tests that run the project's classes in this process share one local folder and run one at a time.</summary>
[CollectionDefinition("in process", DisableParallelization = true)]
public class InProcess
{
    public static readonly string LocalFolder = Directory.CreateTempSubdirectory("phone").FullName;

    [ModuleInitializer]
    internal static void PointTheLocalFolderAtATemporaryOne()
    {
        Environment.SetEnvironmentVariable("PHONE_LOCAL_FOLDER", LocalFolder);
    }
}
