/*
 * Wraps one named shared-memory block whose name is GUID and whose byte size is Size, so a string
 * or raw data can be handed to another process that opens the same name. Changing either value,
 * once both are valid, disposes the block and creates a new one. StoredString sizes the block from
 * the text and then writes it. Reading it back or calling GetAccessor only works once a block
 * exists, so GUID must be set before StoredString is assigned.
 */
using System;
using System.IO.MemoryMappedFiles;
using Fendania.CommonUtils;

namespace Fendania.CSP_Library
{
    public class CSP_Attachment : IDisposable
    {
        private bool disposed = false;
        /// <summary>
        /// Null until a non-empty GUID and a positive Size have both been set; any later change to
        /// either replaces it with a new block of that name and size.
        /// </summary>
        private SharedMemory Shared;

        public string Name;
        public string Format;

        private string _GUID;
        private int _Size;

        public CSP_Attachment()
        {
            Shared = null;
            Name = "";
            Format = "";
            _GUID = "";
            _Size = 0;
        }

        public string GUID
        {
            get
            {
                return _GUID;
            }
            set
            {
                _GUID = value;
                // Setting GUID while Size is still 0 only records the name, and the later Size
                // assignment creates the block, so the two setters may run in either order.
                if ((_GUID != "") && (_Size > 0))
                {
                    if (Shared != null) Shared.Dispose();
                    Shared = new SharedMemory(_GUID, _Size);
                }
            }
        }
        public int Size
        {
            get
            {
                return _Size;
            }
            set
            {
                _Size = value;
                if ((_GUID != "") && (_Size > 0))
                {
                    if (Shared != null) Shared.Dispose();
                    Shared = new SharedMemory(_GUID, _Size);
                }
            }
        }

        public string StoredString
        {
            get
            {
                string Result = "";
                // With no block this returns an empty string.
                if (Shared != null)
                {
                    Shared.ReadString(out Result);
                }
                return Result;
            }
            set
            {
                // Two bytes per UTF-16 character plus 32 extra bytes, e.g. "abc" gives 3 * 2 + 32
                // = 38. Assigning Size recreates the block only if GUID is already set; otherwise
                // Shared stays null and the text is not stored.
                Size = value.Length * 2 + 32;
                if (Shared != null)
                {
                    Shared.StoreString(value);
                }
            }
        }

        public MemoryMappedViewAccessor GetAccessor()
        {
            if (Shared != null)
            {
                return Shared.GetAccessor();
            }
            else
            {
                // Callers get null, not an exception, when no block exists yet.
                return null;
            }

        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag turns repeated Dispose calls into no-ops.
            if (!disposed)
            {
                if (disposing)
                {
                    if (Shared != null)
                    {
                        Shared.Dispose();
                    }
                }
                disposed = true;
            }
        }

    }
}
