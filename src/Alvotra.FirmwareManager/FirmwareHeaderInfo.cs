/*
 * Holds a firmware image's version, build number, size, release time and compression flag as
 * settable properties. ToString renders only the version and the size.
 */
using System;

namespace Alvotra.FirmwareManager
{
    public class FirmwareHeaderInfo
    {
        public byte Major
        {
            get;
            set;
        }
        public byte Minor
        {
            get;
            set;
        }
        public uint Build
        {
            get;
            set;
        }
        public uint Size
        {
            get;
            set;
        }
        public DateTime? Released
        {
            get;
            set;
        }
        public bool Compressed
        {
            get;
            set;
        }

        /// <summary>
        /// For Major 2, Minor 1, Build 305 and Size 4096 this gives "Ver. 2.1.305, size 4096 B".
        /// </summary>
        public override string ToString()
        {
            return string.Format("Ver. {0}.{1}.{2}, size {3} B", Major, Minor, Build, Size);
        }
    }
}
