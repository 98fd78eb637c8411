/*
 * Provides inter-process messaging between one master process and its clients, plus helpers it
 * relies on. CSP_Server decides mastership through FirstInstance's named global semaphore. The
 * master listens on a receiver keyed by a GUID derived from the server GUID, records clients from
 * connect messages as CSP_ClientData in ClientList, and posts replies to each client's own
 * receiver. A non-master can send one init message through a short-lived auxiliary receiver.
 * CSP_ExtendedMessage keeps an XML envelope and an attachment list in step, and SharedMemory
 * stores length-prefixed UTF-16 strings in a named memory-mapped file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using System.Xml;
using Fendania.CommonUtils;
using log4net;

namespace Fendania.CSP_Library
{

    /// <summary>
    /// XML envelope for a message; the scalar properties and the attachments are held both in
    /// fields and in the XmlDocument, and the property setters write both so that XML reflects
    /// them.
    /// </summary>
    public class CSP_ExtendedMessage
    {
        /// <summary>
        /// Element names shared by the writers (constructor, setters, AddBuffer) and the reader
        /// (XML setter); renaming one changes the format that both sides of an exchange must agree
        /// on.
        /// </summary>
        private const string NODE_ROOT="ExtendedMessage";
        private const string NODE_PROTOCOL="ProtocolVersion";
        private const string NODE_SENDER="SenderName";
        private const string NODE_MESSAGETYPE="MessageType";
        private const string NODE_GUID="GUID";
        private const string NODE_ATTACHMENTS="Attachments";
        private const string NODE_ATTACHMENT="Attachment";
        private const string NODE_NAME="Name";
        private const string NODE_FORMAT="Format";
        private const string NODE_SIZE="Size";

        /// <summary>
        /// Backing document; the XML setter replaces it wholesale with the parsed input.
        /// </summary>
        private XmlDocument XMLDoc;
        private string _GUID;
        /// <summary>
        /// Rebuilt from the Attachments/Attachment elements whenever XML is assigned, and appended
        /// to by AddBuffer.
        /// </summary>
        private List<CSP_Attachment> Attachments;

        private int _ProtocolVersion;
        private string _SenderName;
        private int _MessageType;

        /// <summary>
        /// Builds a fresh envelope with ProtocolVersion 1, a new GUID and empty SenderName,
        /// MessageType and Attachments elements, so the setters and AddBuffer later find the nodes
        /// they update.
        /// </summary>
        public CSP_ExtendedMessage()
        {
            NewGUID();
            XMLDoc=new XmlDocument();
            XMLDoc.LoadXml("<ExtendedMessage/>");
            if(XMLDoc!=null)
            {
                XmlNode RootNode=XMLDoc.FirstChild;
                if(RootNode!=null)
                {
                    XMLUtils.addTextNode(XMLDoc,RootNode,NODE_PROTOCOL,"1");
                    XMLUtils.addTextNode(XMLDoc,RootNode,NODE_GUID,_GUID);
                    XMLUtils.addNode(XMLDoc,RootNode,NODE_SENDER);
                    XMLUtils.addNode(XMLDoc,RootNode,NODE_MESSAGETYPE);
                    XMLUtils.addNode(XMLDoc,RootNode,NODE_ATTACHMENTS);
                    Attachments=new List<CSP_Attachment>();
                    _ProtocolVersion=1;
                }
            }

        }

        /// <summary>
        /// Replaces the field with a newly generated GUID string; the constructor calls it before
        /// writing the GUID element.
        /// </summary>
        public void NewGUID()
        {
            _GUID=CSP_Common.GUIDToString(Guid.NewGuid());
        }

        public string GUID {get {return _GUID;}}

        private void RemoveAllAttachments()
        {
            Attachments.Clear();
        }

        /// <summary>
        /// ProtocolVersion, SenderName and MessageType each update the field and then the matching
        /// child of the root, adding that element if it is missing.
        /// </summary>
        public int ProtocolVersion
        {
            get {return _ProtocolVersion;}
            set {
                    _ProtocolVersion=value;
                    XmlNode RootNode=XMLUtils.getRootElement(XMLDoc);
                    XMLUtils.updateOrAddChildNodeText(XMLDoc,RootNode,NODE_PROTOCOL,value.ToString());
                }
        }
        public string SenderName
        {
            get {return _SenderName;}
            set {
                    _SenderName=value;
                    XmlNode RootNode=XMLUtils.getRootElement(XMLDoc);
                    XMLUtils.updateOrAddChildNodeText(XMLDoc,RootNode,NODE_SENDER,value);
                }
        }
        public int MessageType
        {
            get {return _MessageType;}
            set {
                    _MessageType=value;
                    XmlNode RootNode=XMLUtils.getRootElement(XMLDoc);
                    XMLUtils.updateOrAddChildNodeText(XMLDoc,RootNode,NODE_MESSAGETYPE,value.ToString());
                }
        }

        /// <summary>
        /// Reading returns the serialized document. Assigning parses the text, clears the
        /// attachment list and reloads every field from it, turning each Attachments/Attachment
        /// element into a CSP_Attachment. If parsing gives null, the list stays empty and the
        /// scalar fields keep their earlier values.
        /// </summary>
        public string XML
        {
            get {return XMLDoc.OuterXml;}
            set {
                    RemoveAllAttachments();
                    XMLDoc=XMLUtils.getXMLFromString(value);
                    if(XMLDoc!=null)
                    {
                        XmlNode RootNode=XMLUtils.getRootElement(XMLDoc);
                        XmlNode GUIDNode=XMLUtils.getSingleNode(RootNode,NODE_GUID);
                        _GUID=XMLUtils.getNodeText(GUIDNode);
                        XmlNode ProtNode=XMLUtils.getSingleNode(RootNode,NODE_PROTOCOL);
                        // StrToIntDef takes the fallback as its second argument, so a missing or
                        // unreadable ProtocolVersion reads as 1, and MessageType and Size read as
                        // 0.
                        _ProtocolVersion=Common.StrToIntDef(XMLUtils.getNodeText(ProtNode),1);
                        XmlNode SendNode=XMLUtils.getSingleNode(RootNode,NODE_SENDER);
                        _SenderName=XMLUtils.getNodeText(SendNode);
                        XmlNode MsgNode=XMLUtils.getSingleNode(RootNode,NODE_MESSAGETYPE);
                        _MessageType=Common.StrToIntDef(XMLUtils.getNodeText(MsgNode),0);
                        if(RootNode!=null)
                        {
                            // Only Attachment elements under Attachments are read; other children
                            // of the root are ignored.
                            XmlNodeList aNodes=XMLUtils.getNodeList(RootNode,NODE_ATTACHMENTS+"/"+NODE_ATTACHMENT);
                            foreach(XmlNode Node in aNodes)
                            {
                                CSP_Attachment Attach=new CSP_Attachment();
                                Attach.Name=XMLUtils.getChildNodeText(Node,NODE_NAME);
                                Attach.Format=XMLUtils.getChildNodeText(Node,NODE_FORMAT);
                                Attach.GUID=XMLUtils.getChildNodeText(Node,NODE_GUID);
                                Attach.Size=Common.StrToIntDef(XMLUtils.getChildNodeText(Node,NODE_SIZE),0);
                                Attachments.Add(Attach);
                            }
                        }
                    }
                }
        }

        /// <summary>
        /// Shared body of both AddAttachment overloads: a null BufStream selects the string path,
        /// otherwise the stream's bytes go into the attachment's own memory. Each call gives the
        /// attachment a fresh GUID, appends it to the list, then mirrors it as a new Attachment
        /// element, so list order and element order match.
        /// </summary>
        private void AddBuffer(string Name,string Format,string BufString,MemoryStream BufStream)
        {
            if(XMLDoc!=null)
            {
                CSP_Attachment Attach=new CSP_Attachment();
                Attach.Name=Name;
                Attach.Format=Format;
                Attach.GUID=CSP_Common.GUIDToString(Guid.NewGuid());
                if(BufStream==null)
                {
                    Attach.StoredString=BufString;
                }
                else
                {
                    // A stream's bytes are stored from offset 0; an empty one gets no memory.
                    Attach.Size=(int)BufStream.Length;
                    using(MemoryMappedViewAccessor Accessor=Attach.GetAccessor())
                    {
                        // WriteArray copies Size bytes of the stream's full contents to view
                        // offset 0; a null accessor skips the copy, but the attachment is still
                        // listed.
                        if(Accessor!=null) Accessor.WriteArray(0,BufStream.ToArray(),0,Attach.Size);
                    }
                }
                Attachments.Add(Attach);
                XmlNode RootNode=XMLUtils.getRootElement(XMLDoc);
                XmlNode AttachmentsNode=XMLUtils.getSingleNode(RootNode,NODE_ATTACHMENTS);
                XmlNode aNode=XMLUtils.addNode(XMLDoc,AttachmentsNode,NODE_ATTACHMENT);
                XMLUtils.addTextNode(XMLDoc,aNode,NODE_NAME,Attach.Name);
                XMLUtils.addTextNode(XMLDoc,aNode,NODE_FORMAT,Attach.Format);
                XMLUtils.addTextNode(XMLDoc,aNode,NODE_GUID,Attach.GUID);
                // Size is the stored string's or stream's size, so the receiver opens the same memory.
                XMLUtils.addTextNode(XMLDoc,aNode,NODE_SIZE,Attach.Size.ToString());
            }
        }

        /// <summary>
        /// Copies the source envelope by taking its XML, which already rebuilds the attachment
        /// list on the source's memory; only a source attachment that it lacks is added, with an
        /// empty stream.
        /// </summary>
        public void Assign(CSP_ExtendedMessage Source)
        {
            if(Source!=null)
            {
                this.XML=Source.XML;
                for(int i=0;i<Source.AttachmentCount;i++)
                {
                    CSP_Attachment Attach=Source.GetAttachment(i);
                    if(Attachments.Exists(a=>a.GUID==Attach.GUID)) continue;
                    MemoryStream ms=new MemoryStream();
                    // AddBuffer gives this attachment a fresh GUID, so it does not carry the
                    // source attachment's GUID.
                    AddAttachment(Attach.Name,Attach.Format,ms);
                }
            }
        }

        /// <summary>
        /// Stores Buffer as the attachment's string content through AddBuffer's string path.
        /// </summary>
        public void AddAttachment(string Name,string Format,string Buffer)
        {
            AddBuffer(Name,Format,Buffer,null);
        }

        public int AttachmentCount
        {
            get {return Attachments.Count;}
        }

        /// <summary>
        /// An index outside 0..Count-1 returns null instead of throwing.
        /// </summary>
        public CSP_Attachment GetAttachment(int Index)
        {
            if((Index>=0)&&(Index<Attachments.Count))
            {
                return Attachments[Index];
            }
            else return null;
        }

        /// <summary>
        /// Compares the ToUpper forms, so matching ignores case. With repeated names, the first
        /// attachment in list order wins; null means no match.
        /// </summary>
        public CSP_Attachment GetAttachment(string Name)
        {
            foreach(CSP_Attachment Attach in Attachments)
            {
                if(Attach.Name.ToUpper()==Name.ToUpper())
                {
                    return Attach;
                }
            }
            return null;
        }

        /// <summary>
        /// Passes an empty string together with the stream, so AddBuffer takes the stream path.
        /// </summary>
        public void AddAttachment(string Name,string Format,MemoryStream Buffer)
        {
            AddBuffer(Name,Format,"",Buffer);
        }
    }

    /// <summary>
    /// Result of AddClient: Created for a new client, Present when its GUID is already listed,
    /// Failed when the server is not running.
    /// </summary>
    public enum CSP_AddClientState
    {
        Created,
        Present,
        Failed
    }

    public delegate void CSP_MasterFoundEvent();
    public delegate void CSP_InitMessageEvent(uint Param1,string Param2);

    /// <summary>
    /// Passed with the client GUID through OnNotify when HandleEvent adds or removes a client.
    /// </summary>
    public enum CSP_Notify
    {
        ClientConnected,
        ClientDisconnected
    }

    public delegate void CSP_NotifyEvent(CSP_Notify Notify,string GUID);

    /// <summary>
    /// Server-side record of one client: its GUID, the receiver GUID that messages to it are posted
    /// to, and the name and version read from its connect string.
    /// </summary>
    public class CSP_ClientData
    {
        private string _GUID;
        private string _ReceiverGUID;
        private string _Name;
        private string _Version;

        /// <summary>
        /// The receiver GUID comes from GetNextGUID applied to the client GUID, the same step
        /// CSP_Server uses to derive its ReceiverGUID from the server GUID.
        /// </summary>
        public CSP_ClientData(Guid GUID,string ConnectString)
        {
            _GUID=CSP_Common.GUIDToString(GUID);
            GUID=CSP_Common.GetNextGUID(GUID);
            _ReceiverGUID=CSP_Common.GUIDToString(GUID);
            // The connect string is expected as name, then version, on lines ended by "\r\n", so
            // "App\r\n1.0\r\n" yields "App" and "1.0".
            string[] s=ConnectString.Trim().Split(new [] { "\r\n" },StringSplitOptions.None);
            // An empty connect string splits into a single empty item, so Name and Version are
            // both empty.
            if(s.Length>0) _Name=s[0]; else _Name="";
            if(s.Length>1) _Version=s[1]; else _Version="";
        }

        public string GUID {get {return _GUID;}}
        public string ReceiverGUID {get {return _ReceiverGUID;}}
        public string Name {get { return _Name; }}
        public string Version {get { return _Version; }}
        /// <summary>
        /// For "App" and "1.0" this gives "App 1.0"; with no version it is "App " with a trailing
        /// space.
        /// </summary>
        public string Description {get {return _Name+" "+_Version;}}
    }

    /// <summary>
    /// One process per server GUID becomes master and collects clients; other processes only report
    /// that a master exists and can send it an init message.
    /// </summary>
    public class CSP_Server : IDisposable
    {
        private bool disposed=false;

        private bool _Initialized;
        private bool _IsMaster;
        private bool _Running;
        private Guid _GUID;
        /// <summary>
        /// Recomputed from _GUID with GetNextGUID whenever GUID is set; the master listens on it
        /// and MessageToMaster posts to it.
        /// </summary>
        private Guid ReceiverGUID;
        private FirstInstance Instance;
        CSP_Events.CSP_EventReceiver EventReceiver;
        /// <summary>
        /// Temporary listener created by MessageToMaster and stopped by CheckAutoKill.
        /// </summary>
        CSP_Events.CSP_EventReceiver AuxReceiver;
        private DispatcherTimer AutoKillTimer;
        private bool AutoKill;
        /// <summary>
        /// Connected clients keyed by their GUID string; cleared by Start, Stop and Dispose, and
        /// pruned by CheckForDiedClients.
        /// </summary>
        public List<CSP_ClientData> ClientList;

        public bool Initialized      {get {return _Initialized;}}
        public bool IsMaster         {get {return _IsMaster;}}
        public bool Running          {get {return _Running;}}
        /// <summary>
        /// The setter parses the string, so a malformed one throws FormatException, and it
        /// recomputes ReceiverGUID. Set it before Initialize, which names the semaphore and the
        /// receiver from these values.
        /// </summary>
        public string GUID           {get {return CSP_Common.GUIDToString(_GUID);}
                                      set {_GUID=new Guid(value);ReceiverGUID=CSP_Common.GetNextGUID(_GUID);}}

        public event CSP_Common.CSP_LogEvent OnLog;
        public event CSP_Common.CSP_ErrorEvent OnError;
        public event CSP_NotifyEvent OnNotify;
        public event CSP_MasterFoundEvent OnMasterFound;
        public event CSP_InitMessageEvent OnInitMessage;
        public event CSP_Common.CSP_MessageEvent OnServerReceivedMessage;

        /// <summary>
        /// Lines go only to OnLog and are dropped when no handler is attached.
        /// </summary>
        private void Log(string Line)
        {
            if(OnLog!=null)
            {
                OnLog.Invoke(Line);
            }
        }

        public CSP_Server()
        {
            _Initialized=false;
            _IsMaster=false;
            _Running=false;
            _GUID=new Guid();
            ReceiverGUID=new Guid();
            Instance=null;
            EventReceiver=null;
            AuxReceiver=null;
            AutoKillTimer=null;
            AutoKill=false;
            OnLog=null;
            OnError=null;
            OnNotify=null;
            OnMasterFound=null;
            OnInitMessage=null;
            OnServerReceivedMessage=null;
            ClientList=new List<CSP_ClientData>();
        }

        /// <summary>
        /// Runs once. A failure while creating the event receiver is logged, leaving
        /// EventReceiver null, and Start then never reaches the running state on the master.
        /// </summary>
        public void Initialize()
        {
            if(!Initialized)
            {
                if(Instance==null)
                {
                    // The semaphore is named after the server GUID. The first process to take it
                    // becomes master, and later ones see IsFirst as false.
                    Instance=new FirstInstance(GUID);
                    _IsMaster=Instance.IsFirst;
                    Log("IsMaster="+_IsMaster.ToString());
                }
                if(EventReceiver==null)
                {
                    try
                    {
                        Log("Creating event receiver");
                        // The receiver listens on ReceiverGUID. HandleEvent is attached here,
                        // before Start starts the listener.
                        EventReceiver=new CSP_Events.CSP_EventReceiver(ReceiverGUID);
                        Log("OnReceivedMessage = HandleEvent");
                        EventReceiver.OnReceivedMessage+=HandleEvent;
                    }
                    catch(Exception e)
                    {
                        Log("ERROR: Creating event receiver failed: "+e.Message);
                        EventReceiver=null;
                    }
                }
                _Initialized=true;
            }
        }

        /// <summary>
        /// Initializes on demand. A master that is not yet running and has a receiver clears the
        /// client list and starts listening; a non-master raises OnMasterFound instead. Returns
        /// Running, so a non-master gets false, and a second call on a running master returns true
        /// without restarting.
        /// </summary>
        public bool Start()
        {
            Log("Server start");
            if(!Initialized) Initialize();
            Log("Initialized");
            if(Initialized)
            {
                if(IsMaster)
                {
                    if((!Running)&&(EventReceiver!=null))
                    {
                        ClientList.Clear();
                        Log("Clearing client list");
                        EventReceiver.StartEventListener();
                        Log("Starting event listener");
                        _Running=true;
                        Log("Server is running");
                    }
                }
                else
                {
                    Log("Master found");
                    if(OnMasterFound!=null)
                    {
                        OnMasterFound.Invoke();
                    }
                }
            }
            return Running;
        }

        /// <summary>
        /// Calls the receiver's Idle; does nothing when there is no receiver.
        /// </summary>
        public void Idle()
        {
            if(EventReceiver!=null)
            {
                EventReceiver.Idle();
            }
        }

        private void EmptyClientList()
        {
            ClientList.Clear();
        }

        /// <summary>
        /// Stops listening and drops clients only while running; _Running is reset in every case.
        /// </summary>
        public void Stop()
        {
            if(Running)
            {
                if(EventReceiver!=null)
                {
                    EventReceiver.StopEventListener();
                }
                EmptyClientList();
            }
            _Running=false;
        }

        /// <summary>
        /// Requires a non-null EventReceiver.
        /// </summary>
        public CSP_Events.CSP_Load GetServerLoad()
        {
            return EventReceiver.GetLoad();
        }

        /// <summary>
        /// Returns an all-zero load when the server is not running or the GUID is not a listed
        /// client; otherwise returns the load of the sender that posts to that client's receiver
        /// GUID.
        /// </summary>
        public CSP_Events.CSP_Load GetClientLoad(string GUID)
        {
            CSP_Events.CSP_Load Result;
            CSP_ClientData Data;
            Result.AliveCounter=0;
            Result.First=0;
            Result.Last=0;
            Result.Max=0;
            Result.Percent=0;
            if(Running)
            {
                Data=GetClientData(GUID);
                if(Data!=null)
                {
                    CSP_Events.CSP_EventSender Sender=EventReceiver.SenderList.GetSenderSafe(new Guid(Data.ReceiverGUID));
                    Result=Sender.GetLoad();
                }
            }
            return Result;
        }

        /// <summary>
        /// Logs a numbered line for the four listed errors; any other value reaches OnError only.
        /// </summary>
        private void RaiseError(CSP_Common.CSP_Error Error)
        {
            switch(Error)
            {
                case CSP_Common.CSP_Error.ServerNotRunning:  Log("ERROR #0: Server not running");break;
                case CSP_Common.CSP_Error.ServerNotResponding: Log("ERROR #1: Server not responding");break;
                case CSP_Common.CSP_Error.Timeout: Log("ERROR #2: Timeout");break;
                case CSP_Common.CSP_Error.QueueFull: Log("ERROR #3: Queue is full");break;
            }
            if(OnError!=null)
            {
                OnError.Invoke(Error);
            }
        }

        /// <summary>
        /// Dispatch for messages arriving at the master's receiver. GetPrevGUID turns the event's
        /// GUID into the client GUID used as the ClientList key, and WParam selects the command.
        /// Anything other than add, remove and init goes to OnServerReceivedMessage unchanged.
        /// </summary>
        private void HandleEvent(Guid GUID,uint WParam,uint LParam,string Text)
        {
            CSP_ClientData ClientData=null;
            CSP_AddClientState State;
            Guid ClientGUID=CSP_Common.GetPrevGUID(GUID);

            Log("Received Message "+WParam.ToString()+","+LParam.ToString()+","+Text);

            switch(WParam)
            {
                case CSP_Common.CSP_SERVER_ADDCLIENT:
                    // A repeated connect from a listed client returns Present: the client still
                    // gets the full-path reply, but ClientConnected is raised only for Created.
                    State=AddClient(ClientGUID,Text,out ClientData);
                    if(State!=CSP_AddClientState.Failed)
                    {
                        // The master sends the full path of its own executable as the text of the
                        // CSP_SERVER_FULLPATH message.
                        string FName=Process.GetCurrentProcess().MainModule.FileName;
                        // Sent through MessageToClient, so it is posted to the receiver GUID
                        // stored for this client.
                        MessageToClient(CSP_Common.GUIDToString(ClientGUID),CSP_Common.CSP_SERVER_FULLPATH,0,FName);
                        // only on create
                        if(State==CSP_AddClientState.Created)
                        {
                            if(OnNotify!=null)
                            {
                                OnNotify.Invoke(CSP_Notify.ClientConnected,CSP_Common.GUIDToString(ClientGUID));
                            }
                        }
                    }
                    break;
                case CSP_Common.CSP_SERVER_REMOVECLIENT:
                    // RemoveClient returns false when the server is not running, and then no
                    // ClientDisconnected is raised.
                    if(RemoveClient(ClientGUID))
                    {
                        if(OnNotify!=null)
                        {
                            OnNotify.Invoke(CSP_Notify.ClientDisconnected,CSP_Common.GUIDToString(ClientGUID));
                        }
                    }
                    break;
                case CSP_Common.CSP_SERVER_INITMESSAGE:
                    if(OnInitMessage!=null)
                    {
                        // Only LParam and Text reach the handler; WParam is the command itself.
                        OnInitMessage.Invoke(LParam,Text);
                    }
                    break;
                default:
                    if(OnServerReceivedMessage!=null)
                    {
                        OnServerReceivedMessage.Invoke(CSP_Common.GUIDToString(ClientGUID),WParam,LParam,Text);
                    }
                    break;
            }
        }

        /// <summary>
        /// A CSP_SERVER_INITMESSAGE feedback from the master marks the auxiliary listener for shutdown in
        /// CheckAutoKill.
        /// </summary>
        private void HandleAuxFeedback(Guid GUID,uint WParam,uint LParam,string Text)
        {
            if(WParam==CSP_Common.CSP_SERVER_INITMESSAGE)
            {
                AutoKill=true;
            }
        }

        /// <summary>
        /// Runs on every timer tick. Once AutoKill is set, the first tick stops the auxiliary
        /// listener and the timer and clears the flag.
        /// </summary>
        private void CheckAutoKill()
        {
            if(AutoKill)
            {
                if(AuxReceiver!=null)
                {
                    AuxReceiver.StopEventListener();
                }
                AutoKillTimer.Stop();
                AutoKill=false;
            }
        }

        /// <summary>
        /// Drops each client whose semaphore, named by the client GUID, is missing or free. The
        /// index advances only when an entry stays, because RemoveAt shifts the next entry into the
        /// current slot: for [A,B,C] with A gone, B is checked next at index 0.
        /// </summary>
        public void CheckForDiedClients()
        {
            int i=0;
            while(i<ClientList.Count)
            {
                if(!FirstInstance.IsInstanceRunning(ClientList[i].GUID))
                {
                    ClientList.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }
        }

        /// <summary>
        /// Gives up this process's hold on the master semaphore, if it has one, so another process
        /// can take it, and drops the FirstInstance.
        /// </summary>
        public void ReleaseInstance()
        {
            if(Instance!=null)
            {
                Instance.EndInstance();
                Instance=null;
            }
        }

        /// <summary>
        /// Not running gives Failed with a null ClientData. Otherwise the client is looked up by
        /// GUID string, and a new entry is added only when none exists.
        /// </summary>
        private CSP_AddClientState AddClient(Guid GUID,string ClientDataString,out CSP_ClientData ClientData)
        {
            if(Running)
            {
                ClientData=GetClientData(CSP_Common.GUIDToString(GUID));
                if(ClientData==null)
                {
                    ClientData=new CSP_ClientData(GUID,ClientDataString);
                    ClientList.Add(ClientData);
                    return CSP_AddClientState.Created;
                }
                else
                {
                    return CSP_AddClientState.Present;
                }
            }
            else
            {
                ClientData=null;
                return CSP_AddClientState.Failed;
            }
        }

        private bool RemoveClient(Guid GUID)
        {
            if(Running)
            {
                CSP_ClientData ClientData=GetClientData(CSP_Common.GUIDToString(GUID));
                ClientList.Remove(ClientData);
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Exact, case-sensitive match on the string form produced by GUIDToString; null when
        /// absent.
        /// </summary>
        public CSP_ClientData GetClientData(string GUID)
        {
            return ClientList.Find(cd => cd.GUID==GUID);
        }

        /// <summary>
        /// Only the first call sets up a temporary receiver under a new GUID and posts CSP_SERVER_INITMESSAGE to
        /// the master; later calls send nothing while AuxReceiver is set.
        /// </summary>
        public void MessageToMaster(uint Param1,string Param2)
        {
            if(AuxReceiver==null)
            {
                AuxReceiver=new CSP_Events.CSP_EventReceiver(Guid.NewGuid());
                // The sender targets the master's ReceiverGUID. Its feedback handler is attached
                // before the listener starts and before the message is posted.
                CSP_Events.CSP_EventSender Sender=AuxReceiver.SenderList.GetSenderSafe(ReceiverGUID);
                Sender.OnFeedbackMessage+=HandleAuxFeedback;
                AuxReceiver.StartEventListener();
                // The timer checks for the master's answer, after which CheckAutoKill stops the
                // temporary listener.
                AutoKillTimer=new DispatcherTimer();
                // TimeSpan(10000) is 10000 ticks of 100 ns, so the requested interval is 1 ms.
                AutoKillTimer.Interval=new TimeSpan(10000);
                AutoKillTimer.Tick+=(TimerSender,e)=>CheckAutoKill();
                AutoKillTimer.Start();
                // A failed post raises QueueFull; the auxiliary receiver and the timer stay in
                // place.
                if(!Sender.PostMessage(CSP_Common.CSP_SERVER_INITMESSAGE,Param1,Param2))
                {
                    RaiseError(CSP_Common.CSP_Error.QueueFull);
                }
            }
        }

        /// <summary>
        /// Does nothing when the server is not running or the GUID is not a listed client; a failed
        /// post raises QueueFull.
        /// </summary>
        public void MessageToClient(string GUID,uint Param1,uint Param2,string Param3)
        {
            if(Running)
            {
                CSP_ClientData Data=GetClientData(GUID);
                if(Data!=null)
                {
                    CSP_Events.CSP_EventSender Sender=EventReceiver.SenderList.GetSenderSafe(new Guid(Data.ReceiverGUID));
                    if(!Sender.PostMessage(Param1,Param2,Param3))
                    {
                        RaiseError(CSP_Common.CSP_Error.QueueFull);
                    }
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Stops a running server, clears clients, stops the timer, disposes both receivers and
        /// releases the master semaphore when initialized. The disposed flag makes a second call do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(!disposed)
            {
                if(disposing)
                {
                    if(Running)
                    {
                        Stop();
                    }
                    ClientList.Clear();
                    if(AutoKillTimer!=null) AutoKillTimer.Stop();
                    if(AuxReceiver!=null) AuxReceiver.Dispose();
                    if(EventReceiver!=null) EventReceiver.Dispose();
                    if(Initialized)
                    {
                        ReleaseInstance();
                    }
                }
            }
            disposed=true;
        }
    }

    /// <summary>
    /// Decides mastership across processes with a named semaphore in the Global namespace that
    /// holds one count. The process that takes the count is first, and keeps it until EndInstance.
    /// </summary>
    public class FirstInstance
    {
        private const string globalPrefix = @"Global\";
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private Semaphore semaphore;
        private bool _IsFirst;

        public bool IsFirst {get {return _IsFirst;}}

        public FirstInstance(string GUID)
        {
            // An existing semaphore is reused; only when none can be opened is one created with
            // initial and maximum count 1.
            Semaphore.TryOpenExisting(globalPrefix+GUID,out semaphore);
            if(semaphore==null)
            {
                semaphore=new Semaphore(1,1,globalPrefix+GUID);
            }
            // WaitOne(0) tries without waiting, so while the first process holds the count, every
            // later one gets false at once.
            _IsFirst=semaphore.WaitOne(0);
        }

        /// <summary>
        /// Reports whether some process holds the named semaphore. A missing semaphore or a failed
        /// open leaves AcquireSuccess true and gives false. If the count can be taken, it is given
        /// back at once and the result is false; only a count already taken gives true.
        /// </summary>
        public static bool IsInstanceRunning(string GUID)
        {
            Semaphore semaphore=null;
            bool AcquireSuccess=true;
            try
            {
                log.Info("Semaphore.TryOpenExisting...");
                Semaphore.TryOpenExisting(globalPrefix+GUID,out semaphore);
            }
            catch
            {
                log.Error("Semaphore.TryOpenExisting FAILED");
            }
            if(semaphore!=null)
            {
                log.Info("Semaphore.TryOpenExisting OK");
                AcquireSuccess=semaphore.WaitOne(0);
                if(AcquireSuccess)
                {
                    semaphore.Release();
                }
                semaphore.Dispose();
            }
            return !AcquireSuccess;
        }

        /// <summary>
        /// Releases only when this instance took the count, since releasing a semaphore already at
        /// its maximum count throws SemaphoreFullException.
        /// </summary>
        public void EndInstance()
        {
            if((semaphore!=null)&&(_IsFirst))
            {
                semaphore.Release();
            }
        }
    }

    /// <summary>
    /// Named memory-mapped file shared between processes: the first to use the name creates it with
    /// the given size, and later ones attach. A string is stored at offset 0 as a 4-byte Int32 byte
    /// count followed by that many UTF-16 bytes, so each store replaces the previous one.
    /// </summary>
    public class SharedMemory : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private bool disposed=false;
        private MemoryMappedFile memoryMappedFile;

        private bool _IsFirst;
        private bool _Initialized;

        public bool IsFirst     {get {return _IsFirst;}}
        public bool Initialized {get {return _Initialized;}}

        private char[] delimiters;

        public string GUID;
        public SharedMemory(string GUID,int size)
        {
            this.GUID=GUID;
            delimiters=new char[] { '\r', '\n' };
            try
            {
                // OpenExisting throws FileNotFoundException when no mapping has this name, which
                // leads to creating it and becoming first; size is used only in that case.
                memoryMappedFile=MemoryMappedFile.OpenExisting(GUID);
                _IsFirst=false;
            }
            catch(FileNotFoundException)
            {
                memoryMappedFile=MemoryMappedFile.CreateNew(GUID, size);
                _IsFirst=true;
            }
            _Initialized=(memoryMappedFile!=null);
        }

        public bool StoreString(string s)
        {
            bool Result=true;
            byte[] bytes=Encoding.Unicode.GetBytes(s);
            int Length=bytes.Length;
            using(MemoryMappedViewStream viewStream=memoryMappedFile.CreateViewStream())
            {
                // Four bytes are kept for the length prefix. "AB" encodes to 4 bytes and needs a
                // capacity of at least 8; a string too long for the view returns false and writes
                // nothing.
                if(Length<=(viewStream.Capacity-4))
                {
                    using(BinaryWriter writer=new BinaryWriter(viewStream))
                    {
                        writer.Write(Length);
                        writer.Write(bytes);
                        writer.Close();
                    }
                }
                else
                {
                    Result=false;
                }
                viewStream.Close();
            }
            return Result;
        }

        /// <summary>
        /// Joins the items with "\r\n" before storing, so ["a","b"] is stored as "a\r\nb", and the
        /// capacity limit applies to the joined text.
        /// </summary>
        public bool StoreStrings(string[] s)
        {
            return StoreString(string.Join("\r\n",s));
        }

        /// <summary>
        /// Reads the Int32 prefix written by StoreString, then that many bytes, and trims trailing
        /// CR and LF from the decoded text; a completed read returns true.
        /// </summary>
        public bool ReadString(out string s)
        {
            using(MemoryMappedViewStream viewStream=memoryMappedFile.CreateViewStream())
            {
                using(BinaryReader reader=new BinaryReader(viewStream, Encoding.Unicode))
                {
                    int Length=reader.ReadInt32();
                    byte[] bytes=reader.ReadBytes(Length);
                    s=Encoding.Unicode.GetString(bytes,0,Length).TrimEnd(delimiters);
                    reader.Close();
                }
                viewStream.Close();
            }
            return true;
        }

        public bool ReadStrings(out string[] s)
        {
            string t="";
            bool Result=ReadString(out t);
            // Split on the "\r\n" that StoreStrings puts between items, so they read back as stored.
            s=t.Split(new [] { "\r\n" },StringSplitOptions.None);
            return Result;
        }

        /// <summary>
        /// Each call opens a new accessor over the whole mapping, which the caller must dispose, as
        /// AddBuffer does with using.
        /// </summary>
        public MemoryMappedViewAccessor GetAccessor()
        {
            return memoryMappedFile.CreateViewAccessor();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Disposes the mapping on an explicit Dispose; the disposed flag makes later calls do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(!disposed)
            {
                if (disposing)
                {
                    memoryMappedFile.Dispose();
                }
            }
            disposed=true;
        }

    }
}
