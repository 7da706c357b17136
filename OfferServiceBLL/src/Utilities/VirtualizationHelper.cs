/*
 * Checks CPU feature flags by scanning /proc/cpuinfo. Virtualization support means either the vmx
 * or the svm flag, Hyper-V means the hypervisor flag, and an unreadable file yields false.
 */
using System;
using System.IO;
using System.Linq;

namespace OfferServiceBLL.Utilities
{
    /// <summary>
    /// Reads the processor's flags; answers false where they cannot be read.
    /// </summary>
    public static class VirtualizationHelper
    {
        public static bool IsProcessorVirtualizationSupported()
        {
            return HasCpuFlag("vmx") || HasCpuFlag("svm");
        }

        public static bool IsHyperVEnabled()
        {
            return HasCpuFlag("hypervisor");
        }

        private static bool HasCpuFlag(string flag)
        {
            try
            {
                // Rereads the file on each call and matches whole tokens on any line starting with
                // "flags", so "flags : fpu vmx sse2" contains "vmx".
                return File.ReadLines("/proc/cpuinfo")
                    .Any(line => line.StartsWith("flags") && line.Split(' ', '\t').Contains(flag));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
