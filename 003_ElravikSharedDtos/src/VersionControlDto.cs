/*
 * Plain data holder pairing a module name and version with a file path and update flag.
 */
using System;

namespace Elravik.Shared.Dtos
{
    public class VersionControlDto
    {
        public string ModuleName { get; set; }
        public string Version { get; set; }
        public string FilePath { get; set; }
        public bool HasUpdate { get; set; }
    }
}
