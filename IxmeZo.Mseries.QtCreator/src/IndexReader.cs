using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace IxmeZo.Mseries.QtCreator
{
    public class IndexReader
    {
        protected const uint READ_SIZE = 8192;

        protected string indexName;
        protected System.IO.FileStream fh;

        protected bool valid;

        // Our internal view of where we are in the file
        protected uint index;
        protected uint offset;
        protected byte[] buffer;

        // from file
        private MediaType mediaType;
        protected uint lastEntry = 512;

        // these are the vital statistics from the header of the Idx file
        // we need to grab to do our calculations
        private uint firstField;
        private uint firstRecord;
        private uint lastField;
        private uint lastRecord;
        private VioFrameRate frameRate;
        private VioLinesPerFrame linesPerFrame;
        private uint fieldsPerFrame;
        private int bitRate;
        private int version;
        private uint recordOffset;

        //-----// 
        public MediaType MediaType
        {
            get { return mediaType; }
            protected set { mediaType = value; }
        }

        //-----// 
        public uint FirstField
        {
            get { return firstField; }
            protected set { firstField = value; }
        }

        public uint FirstFrame
        {
            // Rounds up to a whole frame: field 5 at 2 fields per frame is frame 3.
            get { return ((FirstField + FieldsPerFrame - 1) / FieldsPerFrame); }
        }

        //-----// 
        public uint FirstRecord
        {
            get { return firstRecord; }
            protected set { firstRecord = value; }
        }

        //-----// 
        public uint LastField
        {
            // The stored last field is reported one frame earlier, so the final possibly partial
            // frame is skipped.
            get { return lastField - FieldsPerFrame; }
            protected set { lastField = value; }
        }

        public uint LastFrame
        {
            get { return ((LastField + FieldsPerFrame - 1) / FieldsPerFrame); }
        }

        //-----// 
        public uint LastRecord
        {
            get { return lastRecord; }
            protected set { lastRecord = value; }
        }

        //-----// 
        public VioFrameRate FrameRate
        {
            get { return frameRate; }
            protected set { frameRate = value; }
        }

        //-----// 
        public VioLinesPerFrame LinesPerFrame
        {
            get { return linesPerFrame; }
            protected set { linesPerFrame = value; }
        }

        //-----// 
        public uint FieldsPerFrame
        {
            get { return fieldsPerFrame; }
            set { fieldsPerFrame = value; }
        }

        //-----// 
        public int BitRate
        {
            get { return bitRate; }
            protected set { bitRate = value; }
        }

        //-----// 
        public uint RecordOffset
        {
            get { return recordOffset; }
            protected set { recordOffset = value; }
        }

        //-----// 
        public IndexReader(string fileName)
        {
            indexName = fileName;

            try
            {
                fh = OpenIndexFile(indexName);
            }
            catch (Exception e)
            {
                throw new QtErrorException("Bad Index file: " + e.Message);
            }

            // in interest of making one implementation we'll allocate an 8k buffer
            // but read the headers out of it first...
            offset = 0;
            buffer = new byte[READ_SIZE];

            try
            {
                fh.Seek(offset, System.IO.SeekOrigin.Begin);
                // The header is read from the first 8 KB; a shorter file leaves the rest of the
                // buffer zero.
                fh.Read(buffer, 0, (int)READ_SIZE);
                UpdateFileInfo();
            }
            catch (Exception e)
            {
                CloseFile();
                throw new QtWarningException("Read Video IdxFile(0)" + e.Message);
            }
        }

        private System.IO.FileStream OpenIndexFile(string indexName)
        {
            SafeFileHandle fileHandle;

            // Some constants
            const uint GENERIC_READ = 0x80000000;
            const uint FILE_SHARE_READ = 0x00000001;
            const uint FILE_SHARE_WRITE = 0x00000002;
            const uint OPEN_EXISTING = 3;
            const uint FILE_ATTRIBUTE_NORMAL = 0x080;

            int devIo;

            // this is a native call - we need to hide the complexity
            fileHandle = FileMethods.CreateFileW(indexName, GENERIC_READ,
                FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING,
                FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);

            if (fileHandle.IsInvalid)
            {
                throw new QtErrorException("Can't open index file");
            }

            //enable async reads on the filehandle
            devIo = 0;
            System.Threading.NativeOverlapped o = new System.Threading.NativeOverlapped();
            // The return value is not checked, so a failure here leaves the stream in its normal
            // mode.
            FileMethods.DeviceIoControl(fileHandle, FileMethods.EIoCvfsControlCode.F_ENABLERTIO, IntPtr.Zero, 0, IntPtr.Zero, 0, ref devIo, ref o);

            //turn thefile handle into a stream
            System.IO.FileStream ret = new System.IO.FileStream(fileHandle, FileAccess.Read);

            //return the file stream
            return ret;
        }

        /// <summary>
        /// Close the underlying file...
        /// </summary>
        public void CloseFile()
        {
            if (fh != null)
            {
                fh.SafeFileHandle.Close();  // Mono's stream doesn't close a handle it was given
                fh.Close();
                fh = null;
            }
        }

        /// <summary>
        /// Simple routine to allow the application code to know of there are invlidate index entries
        /// in the file. 
        /// </summary>
        public bool IsValid()
        {
            return (valid);
        }

        /// <summary>
        /// Create the basic info about this index file from the first part of the file
        /// </summary>
        protected void UpdateFileInfo()
        {
            uint x;

            // Media
            x = BitConverter.ToUInt32(buffer, 0);
            MediaType = (MediaType)x;

            // May change 
            FirstField = BitConverter.ToUInt32(buffer, 4);
            FirstRecord = BitConverter.ToUInt32(buffer, 8);

            LastField = BitConverter.ToUInt32(buffer, 12);
            LastRecord = BitConverter.ToUInt32(buffer, 16);

            // must be the same for AUX, video and PES or we have hosed data...
            x = BitConverter.ToUInt32(buffer, 20);
            FrameRate = (VioFrameRate)x;

            x = BitConverter.ToUInt32(buffer, 24);
            LinesPerFrame = (VioLinesPerFrame)x;

            x = BitConverter.ToUInt32(buffer, 28);
            // Any value outside 1 to 2, including zero, falls back to 2, so FirstFrame and
            // LastFrame never divide by zero.
            if (x < 1 || x > 2)
            {
                FieldsPerFrame = 2;
            }
            else
            {
                FieldsPerFrame = x;
            }

            // Offsets 32 to 39 are not read.
            BitRate = BitConverter.ToInt32(buffer, 40);
            version = BitConverter.ToInt32(buffer, 44);
            RecordOffset = BitConverter.ToUInt32(buffer, 48);
        }
    }
}
