/*
 * Provides message queues between processes in named shared memory. Each receiver owns a ring of
 * 64-byte records named after its GUID, and any process that opens the same name can append to it.
 * Text bodies travel in separate shared blocks named by a fresh GUID stored in the record. The
 * sending CSP_EventSender keeps each block alive until the receiver echoes the record, with
 * Feedback set, into the queue named by its Receiver field. On the receiving side a background
 * task moves records one at a time into a single pending slot. Idle then dispatches them on the
 * dispatcher thread, calling back the owner or routing echoes to the matching sender in
 * SenderList.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.IO.MemoryMappedFiles;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Fendania.CommonUtils;
using System.Runtime.ConstrainedExecution;
using System.Windows;
using static Fendania.CSP_Library.CSP_Common;


namespace Fendania.CSP_Library
{
    //CSP_Events is a class that implements a low latency event mechanism for interprocess communication
    public class CSP_Events
    {
        private const int QueueHeaderSize = 12; //AliveCounter+First+Last
        private const int QueueMessageSize = 64; //Message record size
        private const int MaxMessagesInQueue = 100; //Max number of records in the queue

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        //Get load of a queue
        public static CSP_Load GetQueueLoad(CSP_Queue Queue)
        {
            // The ring has MaxMessagesInQueue + 1 slots, numbered 0 to 100, and normally holds
            // Last - First messages. After Last has wrapped, the count goes around the end: First
            // = 95, Last = 5 gives 100 - 95 + 5 + 1 = 11 (slots 95-100 and 0-4), i.e. 11 percent.
            // The header fields are read one by one and may come from different moments while
            // other processes write.
            int N;
            CSP_Load Result = new CSP_Load();
            Result.AliveCounter = Queue.AliveCounter;
            Result.First = Queue.First;
            Result.Last = Queue.Last;
            Result.Max = MaxMessagesInQueue;
            if (Result.First <= Result.Last)
            {
                N = Result.Last - Result.First;
            }
            else
            {
                N = MaxMessagesInQueue - Result.First + Result.Last + 1;
            }
            Result.Percent = N * 100 / MaxMessagesInQueue;
            return Result;
        }

        //Low level class that does direct access to a message queue
        public class CSP_Queue : IDisposable
        {
            private bool disposed = false;
            private SharedMemory Shared;

            //Constructor, takes the queue ID, which is a 16 byte identifier that is recognized by the receivers and the senders
            public CSP_Queue(Guid GUID)
            {
                // Every process that opens this GUID maps the same block. The header is zeroed
                // only when Shared.IsFirst reports this process created it, so a queue already in
                // use keeps its records.
                Shared = new SharedMemory(GUIDToString(GUID), Size);
                if (Shared.IsFirst)
                {
                    Clear();
                }
            }
            //Returns the size of the queue structure, in bytes
            public int Size
            {
                get
                {
                    // 12 header bytes plus 101 records of 64 bytes gives 6476 bytes: one slot more
                    // than MaxMessagesInQueue, because a full ring keeps one slot empty.
                    return (QueueHeaderSize + QueueMessageSize * (MaxMessagesInQueue + 1));
                }
            }

            //Clears the queue (initialize empty queue)
            public void Clear()
            {
                // Each of the three writes is a 4-byte int 0, which leaves the ring empty with
                // First == Last.
                MemoryMappedViewAccessor FileAccessor;
                FileAccessor = Shared.GetAccessor();

                //AliveCounter
                FileAccessor.Write(0, 0);

                //First
                FileAccessor.Write(4, 0);

                //Last
                FileAccessor.Write(8, 0);

                FileAccessor.Dispose();
            }

            //Alive counter property, to check interlocking
            public uint AliveCounter
            {
                get
                {
                    // Each header access maps a short-lived view and disposes it. No lock is
                    // taken, so ordering depends on First being written only by the receiving side
                    // and Last only by the sending side.
                    MemoryMappedViewAccessor FileAccessor;
                    uint Result;
                    FileAccessor = Shared.GetAccessor();
                    Result = FileAccessor.ReadUInt32(0);
                    FileAccessor.Dispose();
                    return Result;
                }
                set
                {
                    MemoryMappedViewAccessor FileAccessor;
                    FileAccessor = Shared.GetAccessor();
                    FileAccessor.Write(0, value);
                    FileAccessor.Dispose();
                }
            }

            //First property, to be modified by the receiver
            public int First
            {
                get
                {
                    MemoryMappedViewAccessor FileAccessor;
                    int Result;
                    FileAccessor = Shared.GetAccessor();
                    Result = FileAccessor.ReadInt32(4);
                    FileAccessor.Dispose();
                    return Result;
                }
                set
                {
                    MemoryMappedViewAccessor FileAccessor;
                    FileAccessor = Shared.GetAccessor();
                    FileAccessor.Write(4, value);
                    FileAccessor.Dispose();
                }
            }

            //Last property, to be modified by the sender
            public int Last
            {
                get
                {
                    MemoryMappedViewAccessor FileAccessor;
                    int Result;
                    FileAccessor = Shared.GetAccessor();
                    Result = FileAccessor.ReadInt32(8);
                    FileAccessor.Dispose();
                    return Result;
                }
                set
                {
                    MemoryMappedViewAccessor FileAccessor;
                    FileAccessor = Shared.GetAccessor();
                    FileAccessor.Write(8, value);
                    FileAccessor.Dispose();
                }
            }

            //Cycle all over again
            public void AdvanceFirst()
            {
                int N;
                N = First;
                // Indices run from 0 to MaxMessagesInQueue inclusive, and 100 wraps to 0.
                First = N < MaxMessagesInQueue ? N + 1 : 0;
            }
            public void AdvanceLast()
            {   
                log.Debug("Queue AdvanceLast");
                int N;
                N = Last;
                Last = N < MaxMessagesInQueue ? N + 1 : 0;
                log.Debug("Queue AdvanceLast end");
            }
            //Get message from specified index
            public CSP_EventMessage GetMessage(int index)
            {
                CSP_EventMessage Result = new CSP_EventMessage();
                MemoryMappedViewAccessor FileAccessor;
                // The record starts at 12 + index * 64, with Sender at 0-15, Receiver 16-31,
                // WParam 32, LParam 36, Feedback 40, HasText 41, TextGUID 42-57 and TextSize
                // 60-63; bytes 58-59 are not written.
                long I = QueueHeaderSize + index * QueueMessageSize;
                FileAccessor = Shared.GetAccessor();
                FileAccessor.Read<Guid>(I, out Result.Sender);
                FileAccessor.Read<Guid>(I + 16, out Result.Receiver);
                Result.WParam = FileAccessor.ReadUInt32(I + 32);
                Result.LParam = FileAccessor.ReadUInt32(I + 36);
                Result.Feedback = FileAccessor.ReadBoolean(I + 40);
                Result.HasText = FileAccessor.ReadBoolean(I + 41);
                FileAccessor.Read<Guid>(I + 42, out Result.TextGUID);
                Result.TextSize = FileAccessor.ReadInt32(I + 60);
                FileAccessor.Dispose();

                return Result;
            }

            //Set new message in this index
            public void SetMessage(int index, CSP_EventMessage Msg)
            {
                log.Debug("Queue SetMessage start");
                MemoryMappedViewAccessor FileAccessor;
                // Must use the same offsets as GetMessage, since the struct is written field by
                // field rather than as one block.
                long I = QueueHeaderSize + index * QueueMessageSize;
                FileAccessor = Shared.GetAccessor();
                FileAccessor.Write<Guid>(I, ref Msg.Sender);
                FileAccessor.Write<Guid>(I + 16, ref Msg.Receiver);
                FileAccessor.Write(I + 32, Msg.WParam);
                FileAccessor.Write(I + 36, Msg.LParam);
                FileAccessor.Write(I + 40, Msg.Feedback);
                FileAccessor.Write(I + 41, Msg.HasText);
                FileAccessor.Write<Guid>(I + 42, ref Msg.TextGUID);
                FileAccessor.Write(I + 60, Msg.TextSize);
                FileAccessor.Dispose();
                log.Debug("Queue SetMessage end");
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (!disposed)
                {
                    if (disposing)
                    {
                        Shared.Dispose();
                    }

                    disposed = true;
                }
            }

        }


        ////************ STRINGS list *********

        public class CSP_SharedStrings : List<SharedMemory>, IDisposable
        {
            private bool disposed = false;
            /// <summary>
            /// Search key for FindGUID, because the List predicates take one argument; holding it
            /// in a field means two lookups on this list must not run at the same time.
            /// </summary>
            private string GuidToSearch;

            private bool FindGUID(SharedMemory shared)
            {
                return (shared.GUID == GuidToSearch);
            }


            public Guid AddString(string S, out int Size)
            {
                SharedMemory Shared;
                Guid Result;
                // Two bytes per character plus 32, so "hi" needs 36 bytes; the receiver opens the
                // block with this size, taken from TextSize.
                Size = S.Length * 2 + 32;
                Result = System.Guid.NewGuid();
                Shared = new SharedMemory(GUIDToString(Result), Size);
                Shared.StoreString(S);
                // Keeping the block in this list holds it open until the receiver's echo arrives
                // and FeedbackMessage removes it.
                Add(Shared);
                return Result;
            }

            public int IndexOf(Guid GUID)
            {
                GuidToSearch = GUIDToString(GUID);
                return FindIndex(FindGUID);
            }

            public string GetString(Guid GUID)
            {
                string Result = "";
                GuidToSearch = GUIDToString(GUID);
                SharedMemory Shared = Find(FindGUID);
                if (Shared != null)
                {
                    Shared.ReadString(out Result);
                }
                return Result;
            }

            public void RemoveString(Guid GUID)
            {
                int Index;
                Index = IndexOf(GUID);
                if (Index >= 0)
                {
                    // The block is disposed before its entry is dropped, and an unknown GUID is
                    // ignored.
                    this[Index].Dispose();
                    RemoveAt(Index);
                }
            }


            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (!disposed)
                {
                    if (disposing)
                    {
                        // Disposes every text block that is still awaiting its echo.
                        foreach (SharedMemory Shared in this)
                        {
                            Shared.Dispose();
                        }
                    }

                    disposed = true;
                }
            }

        }

        //************* SENDER ***********

        public class CSP_EventSender : IDisposable
        {
            /// <summary>
            /// Names the queue this sender writes into, which is the target receiver's own GUID; it
            /// is also the key SenderList uses to route echoes.
            /// </summary>
            public Guid SenderGUID;
            /// <summary>
            /// Stamped into every record as the reply address; the receiver echoes the record into
            /// the queue of this GUID.
            /// </summary>
            private Guid ReceiverGUID;
            private CSP_Queue Queue;
            private CSP_SharedStrings SharedStrings;

            public CSP_EventSender (Guid GUID, Guid ReceiverGUID)
            {
                SenderGUID = GUID;
                this.ReceiverGUID = ReceiverGUID;
                Queue = new CSP_Queue(GUID);
                SharedStrings = new CSP_SharedStrings();
                OnFeedbackMessage = null;
            }

            public CSP_Load GetLoad()
            {
                return GetQueueLoad(Queue);
            }

            public bool PostMessage(uint WParam, uint LParam, string Text)
            {
                log.Debug("Post Message WParam=" + WParam.ToString() + " LParam=" + LParam.ToString());
                CSP_EventMessage Msg = new CSP_EventMessage();
                Msg.Sender = SenderGUID;
                Msg.Receiver = ReceiverGUID;
                Msg.WParam = WParam;
                Msg.LParam = LParam;
                // An empty string sends no text block and leaves TextGUID and TextSize at their
                // defaults.
                Msg.HasText = Text != "";
                Msg.Feedback = false;
                if (Msg.HasText)
                {
                    log.Debug("Adding text...");
                    Msg.TextGUID = SharedStrings.AddString(Text, out Msg.TextSize);
                    log.Debug("Adding text ok, size=" + Msg.TextSize.ToString());
                }

                return PostRawMessage(Msg);
            }

            public bool PostRawMessage(CSP_EventMessage Msg)
            {
                log.Debug("PostRawMessage...");                
                log.Debug("Queue: Last=" + Queue.Last.ToString());
                // The ring is full when Last sits just behind First, including the wrapped case
                // Last = 100, First = 0, so at most 100 of the 101 slots are used; e.g. First =
                // 10, Last = 9 counts as full.
                if ((Queue.Last == Queue.First - 1) ||
                     ((Queue.Last == MaxMessagesInQueue) && (Queue.First == 0))) //Queue is full
                {
                    log.Debug("Queue check: false");
                    return false;
                }
                else
                {
                    log.Debug("Queue check: true");
                    // The record is written before Last moves, so Last only passes a slot once it
                    // has been filled.
                    Queue.SetMessage(Queue.Last, Msg);
                    Queue.AdvanceLast();
                    log.Debug("PostRawMessage OK");
                    return true;
                }
            }

            public event CSP_FeedbackMessageEvent OnFeedbackMessage;
            public void FeedbackMessage(CSP_EventMessage Msg)
            {
                // Handles the echoed record, which still carries the original TextGUID. The text
                // is read back from this sender's own block, and the block is freed only after the
                // handler has run.
                string Text;
                if (Msg.HasText)
                {
                    Text = SharedStrings.GetString(Msg.TextGUID);
                }
                else
                {
                    Text = "";
                }
                if (OnFeedbackMessage != null)
                {
                    // The GUID passed on is the record's Receiver field, which is this sender's
                    // own reply address.
                    OnFeedbackMessage(Msg.Receiver, Msg.WParam, Msg.LParam, Text);
                }
                if (Msg.HasText)
                {
                    SharedStrings.RemoveString(Msg.TextGUID);
                }
            }

            public void Dispose()
            {
                // Frees the queue mapping and any text blocks still awaiting their echo.
                Queue.Dispose();
                SharedStrings.Dispose();
            }

            // **************** SENDERS LIST ***********
        }
        public class CSP_SenderList : List<CSP_EventSender>
        {
            private Guid ReceiverGUID;
            private Guid GuidToSearch;

            public CSP_SenderList (Guid GUID)
            {
                // Every sender created by GetSenderSafe gets this GUID as its reply address, so
                // its echoes return to the owning receiver.
                ReceiverGUID = GUID;
            }
            private bool FindGUID(CSP_EventSender sender)
            {
                return (sender.SenderGUID == GuidToSearch);
            }

            public int IndexOf(Guid GUID)
            {
                GuidToSearch = GUID;
                return FindIndex(FindGUID);
            }

            public CSP_EventSender GetSender(Guid GUID)
            {
                GuidToSearch = GUID;
                return Find(FindGUID);
            }

            public CSP_EventSender GetSenderSafe(Guid GUID)
            {
                // Returns the existing sender for GUID, or creates and keeps one, so a later echo
                // for it finds the same SharedStrings.
                CSP_EventSender Result = GetSender(GUID);
                if (Result == null)
                {
                    Result = new CSP_EventSender(GUID, ReceiverGUID);
                    Add(Result);
                }
                return Result;
            }
            public void RemoveSender(Guid GUID)
            {
                int Index;
                Index = IndexOf(GUID);
                if (Index >=0)
                {
                    RemoveAt(Index);
                }
            }
        }

        // *************** RECEIVER ***************
        public delegate void CSP_ReceivedMessageEvent(Guid GUID, uint WParam, uint LParam, string Text);
        public delegate void CSP_PollerMessageEvent ( CSP_EventMessage Msg);

        public class CSP_EventReceiver : IDisposable
        {
            private bool disposed = false;
            private Guid GUID;
            // PutMessage stores the message before raising the flag, and ClearPendingMessage resets
            // the message before lowering it, so neither thread sees the flag before its message.
            private volatile bool Pending;
            private CSP_EventMessage PendingMsg;
            private CancellationTokenSource cancellationTokenSource;
            private CancellationToken token;
            private DispatcherTimer PollTimer;
            private CSP_Queue Queue;

            public CSP_SenderList SenderList;
            private void ClearPendingMessage()
            {
                PendingMsg = new CSP_EventMessage();
                Pending = false;
            }
            private void ReceivedMessage(CSP_EventMessage Msg)
            {
                log.Debug("Received Message");
                log.Debug("Check if feedback");
                if (Msg.Feedback)
                {
                    log.Debug("Message is feedback, getting sender");
                    // Msg.Sender names the queue the original record was posted into, which is
                    // also the key of the sender that posted it and still holds its text block.
                    CSP_EventSender S = SenderList.GetSenderSafe(Msg.Sender);
                    log.Debug("Send feedback message");
                    S.FeedbackMessage(Msg);
                }
                else
                {
                    log.Debug("Message is not feedback");
                    string S;
                    if (Msg.HasText)
                    {
                        log.Debug("Message has text, allocate shared memory");
                        // The block is opened by name with the size the sender recorded, read once
                        // and released; the sender's own handle keeps it alive until the echo.
                        SharedMemory Shared = new SharedMemory(GUIDToString(Msg.TextGUID), Msg.TextSize);
                        log.Debug("Read string from shared memory");
                        Shared.ReadString(out S);
                        log.Debug("Dispose shared memory");
                        Shared.Dispose();
                    }
                    else
                    {
                        log.Debug("Message has not text");
                        S = "";
                    }
                    log.Debug("Send feedback");
                    log.Debug("Create sender");
                    // A temporary sender writes into the queue named by Msg.Receiver, the original
                    // sender's reply queue. PostRawMessage does not use its Guid.Empty reply
                    // address, and the echo keeps every original field.
                    CSP_EventSender NewSender = new CSP_EventSender(Msg.Receiver, Guid.Empty);
                    log.Debug("Set feedback");
                    Msg.Feedback = true;
                    log.Debug("PostRawMessage feedback");
                    // The echo is posted before OnReceivedMessage runs, so it acknowledges
                    // receipt, not handling.
                    NewSender.PostRawMessage(Msg);
                    log.Debug("Deallocate sender");
                    NewSender.Dispose();
                    if (OnReceivedMessage != null)
                    {
                        log.Debug("Callback OnReceivedMessage exists, remove BOM");
                        // BOM removal happens only when a handler is attached.
                        S = Common.RemoveBom(S);
                        log.Debug("Call callback message");
                        // Handlers get Msg.Receiver, the sender's reply GUID, not the sender's
                        // base GUID.
                        OnReceivedMessage(Msg.Receiver, Msg.WParam, Msg.LParam, S);
                    }
                    log.Debug("Feedback sending OK");
                }                
                log.Debug("Received Message end");
            }

            private void PollTimerTick(Object sender, EventArgs e)
            {
                Idle();
            }

            public event CSP_ReceivedMessageEvent OnReceivedMessage;


            public CSP_EventReceiver(Guid GUID)
            {
                this.GUID = GUID;
                // This mapping stays open for the receiver's lifetime and serves GetLoad, while
                // Execute opens its own.
                Queue = new CSP_Queue(GUID);
                OnReceivedMessage = null;
                SenderList = new CSP_SenderList(GUID);
                ClearPendingMessage();
                log.Info("ClearPendingMessage OK");
            }

            public bool IsPending
            {
                get
                {
                    return Pending;
                }
            }

            public void PutMessage(CSP_EventMessage Msg)
            {
                // The listener calls this only after Pending has dropped, so the single slot never
                // holds two records.
                PendingMsg = Msg;
                Pending = true;
            }

            public CSP_Load GetLoad()
            {
                return GetQueueLoad(Queue);
            }

            public void StartEventListener()
            {
                cancellationTokenSource = new CancellationTokenSource();
                token = cancellationTokenSource.Token;
                // LongRunning gives Execute its own thread rather than a pool thread.
                Task task = Task.Factory.StartNew(() => Execute(), token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                // The DispatcherTimer ticks on the dispatcher of the thread calling this, so Idle
                // and every callback run there; 10000 ticks is 1 ms.
                PollTimer = new DispatcherTimer();
                PollTimer.Interval = new TimeSpan(10000); //Each msec
                PollTimer.Tick += new EventHandler(PollTimerTick);
                PollTimer.Start();
            }

            public void Execute()
            {
                // A separate view of the queue for this thread, disposed in finally once
                // cancellation ends the loop.
                CSP_Queue LocalQueue = new CSP_Queue(GUID);
                try
                {
                    while (!token.IsCancellationRequested)
                    {
                        // Bumped once per pass, so GetLoad on any side can see the listener is
                        // still cycling.
                        LocalQueue.AliveCounter++;
                        while (LocalQueue.First != LocalQueue.Last && !token.IsCancellationRequested)
                        {
                            // Waits until Idle has taken the previous record, so records are
                            // handed over one at a time and in queue order.
                            while ((IsPending) && !token.IsCancellationRequested)
                            {
                                Thread.Sleep(1);
                            }
                            // First advances only after the record has been copied out, so a
                            // sender cannot reuse the slot while it is read. For example, First =
                            // 3, Last = 5 hands over slots 3 and 4 and leaves First = 5.
                            PutMessage(LocalQueue.GetMessage(LocalQueue.First));
                            LocalQueue.AdvanceFirst();
                        }
                        Thread.Sleep(1);
                    }
                }
                finally
                {
                    LocalQueue.Dispose();
                }
            }

            public void Idle()
            {
                while (Pending)
                {
                    // The record is taken and the slot cleared before handling, so the listener
                    // can fetch the next one meanwhile; the loop then handles that one too if it
                    // is already pending.
                    CSP_EventMessage Msg = PendingMsg;
                    ClearPendingMessage();
                    ReceivedMessage(Msg);
                }
            }

            public void StopEventListener()
            {
                if (PollTimer != null)
                {
                    PollTimer.Stop();
                    PollTimer = null;
                }
                if (cancellationTokenSource != null)
                {
                    // Execute sees the cancellation at its next check and exits.
                    cancellationTokenSource.Cancel();
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (!disposed)
                {   
                    if (disposing)
                    {
                        // Stops the listener before releasing the queue mapping and the token
                        // source.
                        StopEventListener();
                        Queue.Dispose();
                        if (cancellationTokenSource != null) cancellationTokenSource.Dispose();
                    }

                    disposed = true;
                }
            }
        }

        public delegate void CSP_FeedbackMessageEvent(Guid GUID, uint WParam, uint LParam, string Text);
        public struct CSP_QueueHeader
        {
            /// <summary>
            /// Mirrors the header offsets 0, 4 and 8 that CSP_Queue reads and writes.
            /// </summary>
            public uint AliveCounter;
            public int First;  //Take
            public int Last;   //Send
        }
        public struct CSP_Load
        {
            public uint AliveCounter;
            public int First;
            public int Last;
            public int Max;
            /// <summary>
            /// Rounded down by integer division.
            /// </summary>
            public int Percent;
        }

        //This is your message (64 bytes, a reasonable size)
        public struct CSP_EventMessage
        {
            public Guid Sender;
            public Guid Receiver;
            public uint WParam;
            public uint LParam;
            /// <summary>
            /// Set only on the echoed copy, which tells the receiving side to route it to
            /// SenderList rather than raise OnReceivedMessage.
            /// </summary>
            public Boolean Feedback;
            public bool HasText;
            /// <summary>
            /// Names the shared block holding the text and is meaningful only when HasText is set;
            /// TextSize is that block's byte size.
            /// </summary>
            public Guid TextGUID;
            public int TextSize;
        }

    }
}
