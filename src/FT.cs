// FT.cs - implementation of the class FT.
using System;

using System.Runtime.InteropServices; //DllImport



namespace valdario
{
   /// <summary>
   /// Declares the managed side of a native library: private extern entry points, classes laid out
   /// to match the native structures, and Cdecl delegate types that native code calls back into.
   /// Each internal static wrapper forwards its arguments unchanged to one extern function and
   /// returns that function's result. Most wrappers do this inside lock(SyncFT), so calls from
   /// different threads reach the library one at a time. TraceAppl, MakeTransactionID,
   /// MakeTransactionIDExt, GetModuleSkel, GetGIDPSkel and DTIsClassID_xSOLRIVIK never take the
   /// lock, and SelectExt and SendTransactionExt take it only in some cases. Requests that take a
   /// reqID also take a delegate whose signature carries a reqID, so each result can be matched to
   /// its request.
   /// </summary>
   internal class FT
   {
      /// <summary>
      /// Single monitor shared by every locking wrapper in this class. It must refer to an object
      /// before any of them runs, because lock on a null reference throws ArgumentNullException. C#
      /// lock is reentrant per thread, so a thread that already holds SyncFT can call another
      /// locking wrapper without blocking itself.
      /// </summary>
      internal static object SyncFT;
      /// <summary>
      /// Passed as comunicationMode to StartSubscribeClassExt. With no explicit values, the enum
      /// marshals as a 32-bit integer: ackUnrequired as 0 and ackRequired as 1.
      /// </summary>
      internal enum FTComunicationModeEnum {ackUnrequired, ackRequired};
                    
      /// <summary>
      /// Sequential layout keeps fields in declaration order, so this class reaches native code as
      /// two consecutive 32-bit values, eight bytes in all.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      internal class FTTimeStamp
      {
         /// <summary>
         /// ByValArray with SizeConst 2 embeds the values inline in the native layout instead of
         /// passing a pointer. Both constructors allocate exactly two elements to match.
         /// </summary>
         [MarshalAs(UnmanagedType.ByValArray, SizeConst=2)]
         internal UInt32[] timeStamp;
         /// <summary>
         /// Zeroed stamp, used by FTTransactionID when it is built from a null TransactionID.
         /// </summary>
         internal FTTimeStamp()
         {
            timeStamp = new UInt32[2];
         }
         /// <summary>
         /// Copies seconds into slot 0 and counter into slot 1, so seconds 100 and counter 3 give
         /// {100, 3}. With a null ts, both slots stay 0.
         /// </summary>
         internal FTTimeStamp(TimeStamp ts)
         {
            timeStamp = new UInt32[2];
            if (ts != null)
            {
               timeStamp[0] = ts.seconds;
               timeStamp[1] = ts.counter;
            }
         }
      }

      /// <summary>
      /// Three-element revision marshaled as three consecutive inline 32-bit values. It is passed
      /// as applRevision to OpenConversationExt and appears as marketRevision in FTOpenResStruct.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      internal class FTRevision
      {
         [MarshalAs(UnmanagedType.ByValArray, SizeConst=3)]
         internal UInt32[] revision;
         /// <summary>
         /// Maps H, M and L to slots 0, 1 and 2 in that order, so H=3, M=0, L=12 becomes {3, 0,
         /// 12}. A null r leaves all three slots at 0.
         /// </summary>
         internal FTRevision(Revision r)
         {
            revision = new UInt32[3];
            if (r != null)
            {
               revision[0] = r.H;
               revision[1] = r.M;
               revision[2] = r.L;
            }
         }
      }

      /// <summary>
      /// Fixed-size key holder that MakeKeyValue fills and that StartSubscribeClassExt takes as
      /// keyValue1 and keyValue2. In native memory it is 256 inline bytes followed by a 32-bit len
      /// at byte offset 256.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      internal class FTKeyValue
      {
         [MarshalAs(UnmanagedType.ByValArray, SizeConst=256)]
         internal Byte[] buffer;   //sizeof(Byte) = 1;
         /// <summary>
         /// Count of bytes of buffer in use; a new instance starts at 0.
         /// </summary>
         internal Int32 len;

         /// <summary>
         /// Allocates all 256 bytes up front so the array matches SizeConst when the marshaler
         /// copies it, even when native code is only writing into it.
         /// </summary>
         internal FTKeyValue()
         {
            len = 0;
            buffer = new Byte[256];
         }
      }

      /// <summary>
      /// Identifies a transaction by three 32-bit IDs followed by a two-slot timestamp.
      /// MakeTransactionID fills it, SendTransactionExt and QueryTransactionStatus take it, and
      /// FTQueryTransStatusProc receives it.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      internal class FTTransactionID
      {
         internal UInt32     businessServiceID;
         internal UInt32     clientServiceID;
         internal UInt32     clientID;
         internal FTTimeStamp timeStamp;
         
         /// <summary>
         /// Copies the three IDs and the timestamp from tid. For a null tid, the IDs stay 0 and a
         /// zeroed FTTimeStamp is created, so timeStamp is never null after construction and
         /// ToString can index it without a check.
         /// </summary>
         internal FTTransactionID(TransactionID tid)
         {
            if (tid != null)
            {
               this.businessServiceID = tid.businessServiceID;
               this.clientServiceID = tid.clientServiceID;
               this.clientID = tid.clientID;
               timeStamp = new FTTimeStamp(tid.timeStamp);
            }
            else
               timeStamp = new FTTimeStamp();
         }
         /// <summary>
         /// Appends the fields to the default type name. For IDs 7, 2 and 15 and stamp {100, 3}, it
         /// yields valdario.FT+FTTransactionID[7,2,15,(100,3)].
         /// </summary>
         override public string ToString()
         {
            return base.ToString() + "[" + businessServiceID + "," + clientServiceID + "," + clientID + ",(" + timeStamp.timeStamp[0]+ "," + timeStamp.timeStamp[1]+")]";
         }
      }
      
      /// <summary>
      /// State handed to an FTTransactionMonitorProc registered through StartTransactionMonitoring.
      /// The initializers only set defaults for an instance constructed in managed code.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      internal class FTTransactionStateStruct
      {
         internal UInt32 classID = 0;
	      internal UInt32 keyID = 0;
	      internal EntityAction classAction = EntityAction.add;
         
	      internal FTTransactionID tid = null;
	      internal TransactionNamStatus status = TransactionNamStatus.flying;
	      internal UInt32 marketError = 0;
	      internal UInt32 namError = 0;
	      internal UInt32 localError = 0;
      }
      //============inside FTOpenConversResProc res structure
      [StructLayout(LayoutKind.Sequential)]
      internal class FTOpenResStruct
      {
         /// <summary>
         /// In the native layout this string is a pointer to ANSI text; when the callback receives
         /// the structure, the marshaler turns it into a managed string.
         /// </summary>
         internal string userName = null;
         internal UInt32 businessServiceID = 0;
         internal UInt32 clientServiceID = 0;
         internal UInt32 clientID = 0;
         internal UInt32 systemDate = 0;
         internal UInt32 systemTime = 0;
         internal FTRevision marketRevision = null;
         internal UInt32 reqID = 0;
         internal UInt32 ftID = 0;
         internal UInt32 environment = 0;
      }
      /// <summary>
      /// Result handed to FTSubscribeResProcExt together with a separate resultCode. Its
      /// subscriptionID has the same type as the subscriptionID taken by StopSubscribeClass and
      /// RefreshEntity.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      internal class FTSubscribeResStruct
      {
         internal UInt32 classID = 0;
         internal FTSubscribeStatusEnum  subscribeStatus = FTSubscribeStatusEnum.start;
	      internal int resetClass = 0;
	      internal UInt32 classVersion = 0;
	      internal SubscribeFlow subscribeFlowEnum = SubscribeFlow.last;
	      internal QueryType queryType = QueryType.all;
         internal int subscriptionID = 0;
      }
      /// <summary>
      /// Per-event data for FTNotifySubscribeResProcExt. The callback's eventType argument tells
      /// whether the event is classInstance, connectionBroken or classIdle.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      internal class FTNotifySubscribeResStruct
      {
         internal EntityAction entityAction = EntityAction.add;
	      internal UInt32    classID = 0;
         internal int keyID = 0;
         internal FTTimeStamp  timeStamp = null;
	      /// <summary>
	      /// marketObject stays a raw native pointer, with lenMarketObject beside it. The marshaler
	      /// copies only the pointer value, not the bytes it addresses, so reading them needs
	      /// explicit Marshal calls.
	      /// </summary>
	      internal IntPtr marketObject = IntPtr.Zero;
	      internal UInt32 lenMarketObject = 0;
         internal int subscriptionID = 0;
	      internal int isMasked = 0;
      }
      /// <summary>
      /// Result for FTQueryCreateProc. Its queryKey has the same type and name as the queryKey
      /// taken by QueryRows and QueryDestroy.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      internal class FTQueryCreateResStruct
      {
         internal UInt32 queryKey = 0;
         internal QueryOpen result = QueryOpen.OK;
         internal int canComputeRowNumber = 0;
         internal UInt32 rowNumber = 0;
         internal UInt32 timeToLive = 0;
         internal int resultSetFollows = 0;
      }
      /// <summary>
      /// Data passed to FTQueryNotifyProc. entity and info are raw native pointers, with infoSize
      /// stored beside info. The fields have no initializers, so a managed-built instance starts
      /// with zeros and a null timeStamp.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      internal class FTQueryNotifyStruct
      {
         internal UInt32 queryKey;
	      internal UInt32 rowNumber;
	      internal int classID;
	      internal IntPtr entity;
	      internal UInt32 classVersion;
	      internal FTTimeStamp timeStamp;
	      internal int Delete; 
	      internal IntPtr info;
	      internal int infoSize;
	      internal int eoq;
      }
      /// <summary>
      /// Result for FTSendTransactionResProcExt. resultObject is left as a raw pointer, paired in
      /// the layout with resultClassID.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      internal class FTSendTransactionResStruct
      {
         internal TransactionStatus transactionStatus = TransactionStatus.OK;
         internal int marketReasonCode = 0;
         internal UInt32     classID = 0;
         internal UInt32     keyID = 0;
         internal EntityAction     entityAction = EntityAction.add;
         internal FTTransactionID transactionID = null;
         internal FTTimeStamp  timeStamp = null;
         internal int resultClassID = 0;
         internal IntPtr  resultObject = IntPtr.Zero;
      }
      /// <summary>
      /// Result for FTQueryTransStatusProc. It carries much the same fields as
      /// FTSendTransactionResStruct and keeps resEntity as a raw pointer.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      internal class FTQueryTransStatusStruct
      {
         internal TransactionStatus result = TransactionStatus.OK;
         internal int    reasonCode = 0;
         internal UInt32 classID = 0;
         internal UInt32 keyID = 0;
         internal EntityAction classAction = EntityAction.add;
         internal FTTimeStamp timeStamp = null;
         internal UInt32 resClassID = 0;
         internal IntPtr resEntity = System.IntPtr.Zero;
      }

      /// <summary>
      /// fieldName and fieldType marshal as native char pointers, so this layout holds pointers
      /// rather than inline text.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      internal class SKFieldRec
      {
         internal Int16  derived = 0;
			internal String fieldName = null;
			internal String fieldType = null;
         internal EntityFieldType pType = EntityFieldType.NONE;
         internal UInt32 offset = 0;
         internal UInt32 len = 0;
         internal UInt32 numElems = 0;
      }
      /// <summary>
      /// field, keys and vObj are kept as IntPtr, so whatever they address is not converted by the
      /// marshaler and must be read with explicit Marshal calls.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      internal class SKObjRec
      {
         internal EntityClassType type = EntityClassType.NONE;
         internal int      typeID = 0;
         internal String objName = null;
         internal UInt32 objSize = 0;
         internal UInt32 numFields = 0;
         internal IntPtr field = IntPtr.Zero;
         internal UInt32 numKeys  = 0;
         internal IntPtr keys = IntPtr.Zero;
         internal UInt32 upd = 0;
         internal UInt32 uAccess = 0;
         internal Int32  align = 0;
         internal IntPtr vObj = IntPtr.Zero;
      }
      /// <summary>
      /// Second argument of FTNotifyBrokenProc; it marshals as 0 for lost and 1 for closed.
      /// </summary>
      internal enum FTBrokenTypeEnum{lost, closed};
      /// <summary>
      /// Type of eventType in FTNotifySubscribeResProcExt; its values marshal as 0, 1 and 2 in
      /// declaration order.
      /// </summary>
      internal enum FTEventTypeEnum{classInstance, connectionBroken, classIdle};
      internal enum FTSubscribeStatusEnum{start, stop};

      //-- CALLBACKS ----------------------------------------
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      internal delegate void FTConversationProc(Int32 conversationID, Int32 isWritePending);
      /// <summary>
      /// Every delegate type here is Cdecl so native code can call it directly. When a delegate is
      /// passed to a wrapper, the marshaler keeps it alive only for that call, so any callback the
      /// library may invoke later needs a managed reference held elsewhere for as long as it may be
      /// called.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      internal delegate void FTConversationSocketProc(Int32 conversationID, Int32 isWritePending, Int32 socket);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      internal delegate void FTFilterCreateProc(Int32 conversationID, UInt32 reqID, Int32 filterID, FilterOpen res);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      internal delegate void FTFilterDestroyProc(Int32 conversationID, UInt32 reqID, Int32 filterID, FilterClose res);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      internal delegate void FTFilterSetProc(Int32 conversationID, UInt32 reqID, Int32 filterID, FilterSet res);
      /// <summary>
      /// Trace callback type taken by SetTraceMode and InitExt. Its eventInfo can be passed to
      /// GetTraceInfo to obtain a source and level.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      internal delegate void FTLibraryTraceProc(Int32 eventInfo, String message);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      internal delegate void FTNotifyBrokenProc(Int32 conversationID, FTBrokenTypeEnum brokenType);
      /// <summary>
      /// Class-typed result parameters in these callbacks arrive as managed instances copied from
      /// the native pointer. Without [Out], changes made to them inside the callback are not copied
      /// back.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      internal delegate void FTNotifySubscribeResProcExt(Int32 conversationID, UInt32 reqID, FTEventTypeEnum eventType, FTNotifySubscribeResStruct resStruct);
      /// <summary>
      /// resultCode arrives separately from resStruct, so a handler can test the code before
      /// reading the structure.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      internal delegate void FTOpenConversResProc(Int32 conversationID, Int32 resultCode, FTOpenResStruct resStruct);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      internal delegate void FTQueryCreateProc(Int32 conversationID, UInt32 reqID, FTQueryCreateResStruct resStruct);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      internal delegate void FTQueryDestroyProc(Int32 conversationID, UInt32 reqID, UInt32 queryKey, QueryClose res);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      internal delegate void FTQueryNotifyProc(Int32 conversationID, FTQueryNotifyStruct queryNotifyStruct);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      internal delegate void FTQueryRowsProc(Int32 conversationID, UInt32 reqID, UInt32 queryKey, QueryRows res);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      internal delegate void FTQueryTransStatusProc(Int32 conversationID, UInt32 reqID, FTTransactionID transID, FTQueryTransStatusStruct resStruct);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      internal delegate void FTSendTransactionResProcExt(Int32 conversationID, UInt32 reqID, FTSendTransactionResStruct resStruct);
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      internal delegate void FTSubscribeResProcExt(Int32 conversationID, UInt32 reqID, Int32 resultCode, FTSubscribeResStruct resStruct);
      /// <summary>
      /// Type taken by StartTransactionMonitoring; each call to it receives one
      /// FTTransactionStateStruct.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      internal delegate void FTTransactionMonitorProc(Int32 conversationID, FTTransactionStateStruct transactionState);

      /// <summary>
      /// Every extern below binds by exact entry-point name in the same native library and uses
      /// ANSI strings. All of them except FTSelect declare Cdecl.
      /// </summary>
      [DllImport("SolriVik30.dll", EntryPoint="FTSetTraceMode", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTSetTraceMode([MarshalAs(UnmanagedType.FunctionPtr)]
        FTLibraryTraceProc traceProc, TraceLevel traceLevel, Int32 options, 
        Int32 writeFile, Int32 oldLogs, Int32 flush);

      [DllImport("SolriVik30.dll", EntryPoint="FTTraceAppl", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern void FTTraceAppl(TraceLevel traceLevel, String fmt, String message);
      
      [DllImport("SolriVik30.dll", EntryPoint="FTSelect", ExactSpelling=true, CharSet=CharSet.Ansi)]
      private static extern int FTSelect(UInt32 sec, UInt32 usec);
      
      [DllImport("SolriVik30.dll", EntryPoint="FTSelectExt", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTSelectExt(IntPtr r, IntPtr w, IntPtr e, UInt32 sec, UInt32 usec);
      
      [DllImport("SolriVik30.dll", EntryPoint="FTInitExt", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTInitExt([MarshalAs(UnmanagedType.FunctionPtr)]FTLibraryTraceProc traceProc, IntPtr context); 
      /** @param FT_Filter_Proc filterProc  NULL
        @param void* SK_org   */
        
      [DllImport("SolriVik30.dll", EntryPoint="FTParseD", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern IntPtr FTParseD([MarshalAs(UnmanagedType.LPStr)]String source, int sourceMemory, 
        IntPtr filterProc, IntPtr SKorg, IntPtr parseError);
      [DllImport("SolriVik30.dll", EntryPoint="FTExtendClass", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTExtendClass(IntPtr sk);
      [DllImport("SolriVik30.dll", EntryPoint="FTExtendClassByLibrary", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTExtendClassByLibrary([MarshalAs(UnmanagedType.LPStr)]String path, 
                                                        [MarshalAs(UnmanagedType.LPStr)]String libraryName,
                                                        IntPtr libraryVersion);
      [DllImport("SolriVik30.dll", EntryPoint="FTStart", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTStart();
      [DllImport("SolriVik30.dll", EntryPoint="FTShutdown", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int   FTShutdown();
      [DllImport("SolriVik30.dll", EntryPoint="FTRun", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTRun();
      /// <summary>
      /// Returns a pointer to native ANSI text, which GetLibraryVersion converts so callers never
      /// handle the raw pointer.
      /// </summary>
      [DllImport("SolriVik30.dll", EntryPoint="FTGetLibraryVersion", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern IntPtr FTGetLibraryVersion();
      
      //---------
      [DllImport("SolriVik30.dll", EntryPoint="FTGetTraceInfo", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTGetTraceInfo(int eventInfo, out TraceSource traceSource, out TraceLevel traceLevel);
      //-- APIS ----------------------------------------
      [DllImport("SolriVik30.dll", EntryPoint="FTCloseConversation", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTCloseConversation(Int32 conversationID);
      [DllImport("SolriVik30.dll", EntryPoint="FTGetConversationSocket", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTGetConversationSocket(Int32 conversationID);
      
      [DllImport("SolriVik30.dll", EntryPoint="FTEnumConversation", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTEnumConversation(FTConversationProc convProc);
      /// <summary>
      /// [Out] is needed because FTKeyValue is a class. Without it, the marshaler copies the object
      /// only into native memory, and native writes to buffer and len would not reach the caller's
      /// instance.
      /// </summary>
      [DllImport("SolriVik30.dll", EntryPoint="FTMakeKeyValue", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTMakeKeyValue(Int32 classID, IntPtr entity, Int32 keyID, 
        Int32  numFields, [Out] FTKeyValue keyValue);
      [DllImport("SolriVik30.dll", EntryPoint="FTStopSubscribeClass", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTStopSubscribeClass(Int32 conversationID, UInt32 classID, Int32 subscriptionID);
      [DllImport("SolriVik30.dll", EntryPoint="FTStartTransactionMonitoring", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTStartTransactionMonitoring(Int32 conversationID, FTTransactionMonitorProc monitorProc);
      /// <summary>
      /// [Out] copies the native-filled values back into the FTTransactionID the caller supplied.
      /// </summary>
      [DllImport("SolriVik30.dll", EntryPoint="FTMakeTransactionID", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTMakeTransactionID(Int32 conversationID, [Out] FTTransactionID transactionID);
      [DllImport("SolriVik30.dll", EntryPoint="FTMakeTransactionIDExt", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTMakeTransactionIDExt(Int32 conversationID, UInt32 ClassID, [Out] 
        FTTransactionID transactionID);
      /// <summary>
      /// The handle returned here is the kind of context value that FTSetContextAttribute,
      /// FTInitExt, FTOpenConversationExt and FTDestroyContext take.
      /// </summary>
      [DllImport("SolriVik30.dll", EntryPoint="FTCreateContext", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern IntPtr FTCreateContext();
      [DllImport("SolriVik30.dll", EntryPoint="FTSetContextAttribute", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTSetContextAttribute(IntPtr context, int attribute, [MarshalAs(UnmanagedType.LPStr)]String value);
      [DllImport("SolriVik30.dll", EntryPoint="FTDestroyContext", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern void FTDestroyContext(IntPtr context);
      [DllImport("SolriVik30.dll", EntryPoint="FTOpenConversationExt", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTOpenConversationExt([MarshalAs(UnmanagedType.LPStr)] String ipAddress, UInt16 ipPort, UserType userType, UInt32 clientID,
              [MarshalAs(UnmanagedType.LPStr)] String userName, [MarshalAs(UnmanagedType.LPStr)] String password, 
              FTRevision applRevision, UInt32 applSignature,
              FTOpenConversResProc openResProc, FTNotifyBrokenProc brokenProc, UInt32 reqID, [MarshalAs(UnmanagedType.LPStr)] String Service, IntPtr context);

      /// <summary>
      /// The mask handle returned here is what FTAddFieldToMask and FTDestroyMask take, and what
      /// FTStartSubscribeClassExt takes as subscrMask.
      /// </summary>
      [DllImport("SolriVik30.dll", EntryPoint="FTCreateMask", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern IntPtr FTCreateMask(UInt32 classID);
      [DllImport("SolriVik30.dll", EntryPoint="FTDestroyMask", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern void FTDestroyMask(IntPtr mask);
      [DllImport("SolriVik30.dll", EntryPoint="FTAddFieldToMask", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTAddFieldToMask(IntPtr mask, [MarshalAs(UnmanagedType.LPStr)]String field);

      /** @param  subscrMask       IntPtr to result of FTCreateMask */
      [DllImport("SolriVik30.dll", EntryPoint="FTStartSubscribeClassExt", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTStartSubscribeClassExt(Int32 conversationID, FTComunicationModeEnum comunicationMode,
        SubscribeFlow subscribeFlow, UInt32 classID, UInt32 classVersion, FTTimeStamp classTimeStamp,
        QueryType queryType, UInt32 keyID, FTKeyValue keyValue1, FTKeyValue keyValue2,
        FTSubscribeResProcExt subscribeResProc, FTNotifySubscribeResProcExt notifyResProc, UInt32 reqID,
        UInt32 filterID, IntPtr subscrMask);

      [DllImport("SolriVik30.dll", EntryPoint="FTRefreshEntity", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTRefreshEntity(Int32 conversationID, UInt32 classID, Int32 subscriptionID, IntPtr entity, UInt32 keyID);
      [DllImport("SolriVik30.dll", EntryPoint="FTFilterCreate", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTFilterCreate(Int32 conversationID, UInt32 reqID, UInt32 classID,
        UInt32 filterType, UInt32 filterDefinitionLen, IntPtr filterDefinition,
        FTFilterCreateProc filterCreateProc);
      [DllImport("SolriVik30.dll", EntryPoint="FTFilterSet", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTFilterSet(Int32 conversationID, UInt32 filterID, UInt32 reqID, UInt32  filterLen,
        IntPtr filterVal, FTFilterSetProc filterSetProc);
      [DllImport("SolriVik30.dll", EntryPoint="FTFilterDestroy", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTFilterDestroy(Int32 conversationID, UInt32 filterID, UInt32 reqID,
        FTFilterDestroyProc filterDestroyProc);
      [DllImport("SolriVik30.dll", EntryPoint="FTQueryCreate", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTQueryCreate(Int32 conversationID, UInt32 queryID, UInt32 reqID, UInt32 classID,
        IntPtr  entity, FTQueryCreateProc queryCreateProc, FTQueryNotifyProc queryNotifyProc);
      [DllImport("SolriVik30.dll", EntryPoint="FTQueryDestroy", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTQueryDestroy(Int32 conversationID, UInt32 queryKey, UInt32 reqID,
        FTQueryDestroyProc queryDestroyProc);
      [DllImport("SolriVik30.dll", EntryPoint="FTQueryRows", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTQueryRows(Int32 conversationID, UInt32 queryKey, UInt32 reqID, 
        UInt32 firstRow, UInt32 rowNumber, FTQueryRowsProc queryRowsProc);
      [DllImport("SolriVik30.dll", EntryPoint="FTSendTransactionExt", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTSendTransactionExt(Int32 conversationID, FTTransactionID transID, EntityAction action, UInt32 classID,
        UInt32 keyID, IntPtr marketObject, FTSendTransactionResProcExt resProc, Int32 resClassRequired,
        IntPtr marketObjectMask, UInt32 reqID);

      [DllImport("SolriVik30.dll", EntryPoint="FTQueryTransactionStatus", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTQueryTransactionStatus(Int32 conversationID, UInt32 reqID, FTTransactionID transID,
        FTQueryTransStatusProc resProc, Int32 resClassRequired);
      //-- CLASS SK --------------
      [DllImport("SolriVik30.dll", EntryPoint="FTSetTraceMiddle", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern void FTSetTraceMiddle([MarshalAs(UnmanagedType.LPStr)]String fileName, Int32 on);
      [DllImport("SolriVik30.dll", EntryPoint="FTGetTraceMiddle", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTGetTraceMiddle();
      [DllImport("SolriVik30.dll", EntryPoint="FTTraceMiddle", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern void FTTraceMiddle(TraceLevel traceLevel, [MarshalAs(UnmanagedType.LPStr)]String fmt, 
        [MarshalAs(UnmanagedType.LPStr)]String message);
      //-- ENTITY_CLASS CLASS-------------
      [DllImport("SolriVik30.dll", EntryPoint="FTGetModuleSkel", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern IntPtr FTGetModuleSkel();
      [DllImport("SolriVik30.dll", EntryPoint="FTGetGIDPSkel", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern IntPtr FTGetGIDPSkel();
      [DllImport("SolriVik30.dll", EntryPoint="FTFindObj", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern IntPtr FTFindObj(IntPtr sk, [MarshalAs(UnmanagedType.LPStr)] String name, Int32 typeID);
      [DllImport("SolriVik30.dll", EntryPoint="FTEnumConversationSocket", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern Int32 FTEnumConversationSocket(FTConversationSocketProc convSocketProc);
      [DllImport("SolriVik30.dll", EntryPoint="FTSetSelectTimeout", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern void FTSetSelectTimeout(Int32 Sec, Int32 uSec);

      [DllImport("SolriVik30.dll", EntryPoint="FTDTIsClassID_xSOLRIVIK", ExactSpelling=true, CharSet=CharSet.Ansi,
        CallingConvention=CallingConvention.Cdecl)]
      private static extern int FTDTIsClassID_xSOLRIVIK(long ClassID);


      //==================Interface methods of all classes================================
      //======================================================================================

      internal static int SetTraceMode(FTLibraryTraceProc traceProc, TraceLevel traceLevel, Int32 options, 
         Int32 writeFile, Int32 oldLogs, Int32 flush)
      {
         // SyncFT is held only while the native setter runs. Any later call of traceProc from
         // native code does not pass through this lock.
         lock(SyncFT)
         {
            return FTSetTraceMode(traceProc, traceLevel, options, writeFile, oldLogs, flush);
         }
      }
      internal static void TraceAppl(TraceLevel traceLevel, String fmt, String message)
      {
         // No SyncFT here, so application trace lines never wait for a thread that holds the lock.
         FTTraceAppl(traceLevel, fmt, message);
      }
      internal static int Select(UInt32 sec, UInt32 usec)
      {
         // Every other locking wrapper waits until this native call returns, however long it takes
         // within the sec and usec given.
         lock(SyncFT)
         {
            return FTSelect(sec, usec);
         }
      }
      //==================FT class================================
      internal static int SelectExt(IntPtr r, IntPtr w, IntPtr e, UInt32 sec, UInt32 usec, bool withlock)
      {
         // With withlock true, the call is serialized through SyncFT like the other wrappers. With
         // false, no lock is taken, so other threads can run locking wrappers while this call is
         // in progress.
         if(withlock){
            lock(SyncFT){
               return FTSelectExt(r, w, e, sec, usec);
            }
         }
         else{
            return FTSelectExt(r, w, e, sec, usec);
         }
      }
      internal static int InitExt(FTLibraryTraceProc traceProc, IntPtr context)
      {
         lock(SyncFT)
         {
            return FTInitExt(traceProc, context);
         }
      }
      internal static IntPtr ParseD(String source, Int32 sourceMemory, IntPtr filterProc, 
        IntPtr SKorg, IntPtr parseError)
      {
         lock(SyncFT)
         {
            return FTParseD(source, sourceMemory, filterProc, SKorg, parseError);
         }
      }
      internal static int ExtendClass(IntPtr sk)
      {
         lock(SyncFT)
         {
            return FTExtendClass(sk);
         }
      }
      internal static int ExtendClassByLibrary(String path, String libraryName, 
         ref String libraryVersion)
      {
         lock(SyncFT)
         {
            return FTExtendClassByLibrary(path, libraryName, IntPtr.Zero);
         }
      }
      internal static int Start()
      {
         lock(SyncFT)
         {
            return FTStart();
         }
      }
      internal static int Shutdown()
      {
         lock(SyncFT)
         {
            return FTShutdown();
         }
      }
      /// <summary>
      /// SyncFT is held for the whole native call. Because the lock is reentrant, a callback that
      /// native code runs on this same thread can still call locking wrappers, while other threads
      /// wait until Run returns.
      /// </summary>
      internal static int Run()
      {
         lock(SyncFT)
         {
            return FTRun();
         }
      }
      internal static String GetLibraryVersion()
      {
         lock(SyncFT)
         {
            // PtrToStringAnsi copies the native text into a managed string while the lock is still
            // held. It returns null when the pointer is IntPtr.Zero.
            return Marshal.PtrToStringAnsi(FTGetLibraryVersion());
         }
      }
      /// <summary>
      /// Takes the eventInfo value received by FTLibraryTraceProc and returns the library's source
      /// and level for it through the out parameters.
      /// </summary>
      internal static int GetTraceInfo(int eventInfo, out TraceSource traceSource, out TraceLevel traceLevel)
      {
         lock(SyncFT)
         {
            return FTGetTraceInfo(eventInfo, out traceSource, out traceLevel);
         }
      }
      internal static int CloseConversation(Int32 conversationID)
      {
         lock(SyncFT)
         {
            return FTCloseConversation(conversationID);
         }
      }
      internal static int GetConversationSocket(Int32 conversationID)
      {
         lock(SyncFT)
         {
            return FTGetConversationSocket(conversationID);
         }
      }
      internal static int EnumConversation(FTConversationProc convProc)
      {
         lock(SyncFT)
         {
            return FTEnumConversation(convProc);
         }
      }
      /// <summary>
      /// keyValue must be an allocated FTKeyValue. The extern's [Out] attribute copies the native
      /// result back into it, which is how the caller obtains buffer and len.
      /// </summary>
      internal static int MakeKeyValue(Int32 classID, IntPtr entity, Int32 keyID, Int32  numFields,
        FTKeyValue keyValue)
      {
         lock(SyncFT)
         {
            return FTMakeKeyValue(classID, entity, keyID, numFields, keyValue);
         }
      }
      internal static int StopSubscribeClass(Int32 conversationID, UInt32 classID, Int32 subscriptionID)
      {
         lock(SyncFT)
         {
            return FTStopSubscribeClass(conversationID, classID, subscriptionID);
         }
      }
      internal static int StartTransactionMonitoring(Int32 conversationID, FTTransactionMonitorProc monitorProc)
      {
         lock(SyncFT)
         {
            return FTStartTransactionMonitoring(conversationID, monitorProc);
         }
      }
      /// <summary>
      /// Calls the native function without SyncFT. transactionID is filled in place through the
      /// extern's [Out] attribute.
      /// </summary>
      internal static int MakeTransactionID(Int32 conversationID, FTTransactionID transactionID)
      {
         return FTMakeTransactionID(conversationID, transactionID);
      }
      /// <summary>
      /// Same as MakeTransactionID with an added class ID, and likewise without SyncFT.
      /// </summary>
      internal static int MakeTransactionIDExt(Int32 conversationID, UInt32 ClassID, FTTransactionID transactionID)
      {
         return FTMakeTransactionIDExt(conversationID, ClassID, transactionID);
      }
      internal static IntPtr CreateContext()
      {
         lock(SyncFT)
         {
            return FTCreateContext();
         }
      }
      internal static int SetContextAttribute(IntPtr context, int attribute, String value)
      {
         lock(SyncFT)
         {
            return FTSetContextAttribute(context, attribute, value);
         }
      }
      internal static void DestroyContext(IntPtr context)
      {
         lock(SyncFT)
         {
            FTDestroyContext(context);
         }
      }
      /// <summary>
      /// The strings marshal as ANSI char pointers for the call, and applRevision is copied in as
      /// three inline 32-bit values. openResProc and brokenProc fall under the lifetime rule for
      /// delegates.
      /// </summary>
      internal static int OpenConversationExt(String ipAddress, UInt16 ipPort, UserType userType, UInt32 clientID,
        String userName, String password, FTRevision applRevision, UInt32 applSignature,
        FTOpenConversResProc openResProc, FTNotifyBrokenProc brokenProc, UInt32 reqID, String Service, IntPtr context)
      {
         lock(SyncFT)
         {
            return FTOpenConversationExt(ipAddress, ipPort, userType, clientID, userName, password, applRevision, applSignature,
              openResProc, brokenProc, reqID, Service, context);
         }
      }
      internal static IntPtr CreateMask(UInt32 classID)
      {
         lock(SyncFT)
         {
            return FTCreateMask(classID);
         }
      }
      internal static void DestroyMask(IntPtr mask)
      {
         lock(SyncFT)
         {
            FTDestroyMask(mask);
         }
      }
      internal static int AddFieldToMask(IntPtr mask, String field)
      {
         lock(SyncFT)
         {
            return FTAddFieldToMask(mask, field);
         }
      }
      /// <summary>
      /// classTimeStamp, keyValue1 and keyValue2 are copied into native memory for this call only,
      /// since none carries [Out]. subscrMask is passed through as the raw pointer the caller
      /// holds.
      /// </summary>
      internal static int StartSubscribeClassExt(Int32 conversationID, FTComunicationModeEnum comunicationMode,
        SubscribeFlow subscribeFlow, UInt32 classID, UInt32 classVersion, FTTimeStamp classTimeStamp,
        QueryType queryType, UInt32 keyID, FTKeyValue keyValue1, FTKeyValue keyValue2,
        FTSubscribeResProcExt subscribeResProc, FTNotifySubscribeResProcExt notifyResProc, UInt32 reqID, UInt32 filterID, IntPtr subscrMask)
      {
         lock(SyncFT)
         {
            return FTStartSubscribeClassExt(conversationID, comunicationMode, subscribeFlow, classID, 
              classVersion, classTimeStamp, queryType, keyID, keyValue1, keyValue2, 
              subscribeResProc, notifyResProc, reqID, filterID, subscrMask);
         }
      }
      internal static int RefreshEntity(Int32 conversationID, UInt32 classID, Int32 subscriptionID, IntPtr entity, UInt32 keyID)
      {
         lock(SyncFT)
         {
            return FTRefreshEntity(conversationID, classID, subscriptionID, entity, keyID);
         }
      }
      internal static int FilterCreate(Int32 conversationID, UInt32 reqID, UInt32 classID,
        UInt32 filterType, UInt32 filterDefinitionLen, IntPtr filterDefinition,
        FTFilterCreateProc filterCreateProc)
      {
         lock(SyncFT)
         {
            return FTFilterCreate(conversationID, reqID, classID, filterType, filterDefinitionLen, 
              filterDefinition, filterCreateProc);
         }
      }
      internal static int FilterSet(Int32 conversationID, UInt32 filterID, UInt32 reqID, UInt32  filterLen,
        IntPtr filterVal, FTFilterSetProc filterSetProc)
      {
         lock(SyncFT)
         {
            return FTFilterSet(conversationID, filterID, reqID, filterLen, filterVal, filterSetProc);
         }
      }
      internal static int FilterDestroy(Int32 conversationID, UInt32 filterID, UInt32 reqID,
        FTFilterDestroyProc filterDestroyProc)
      {
         lock(SyncFT)
         {
            return FTFilterDestroy(conversationID, filterID, reqID, filterDestroyProc);
         }
      }
      /// <summary>
      /// entity is passed as a raw pointer. queryCreateProc is typed to receive an
      /// FTQueryCreateResStruct, and queryNotifyProc an FTQueryNotifyStruct.
      /// </summary>
      internal static int QueryCreate(Int32 conversationID, UInt32 queryID, UInt32 reqID, UInt32 classID,
        IntPtr  entity, FTQueryCreateProc queryCreateProc, FTQueryNotifyProc queryNotifyProc)
      {
         lock(SyncFT)
         {
            return FTQueryCreate(conversationID, queryID, reqID, classID, entity, 
              queryCreateProc, queryNotifyProc);
         }
      }
      internal static int QueryDestroy(Int32 conversationID, UInt32 queryKey, UInt32 reqID,
        FTQueryDestroyProc queryDestroyProc)
      {
         lock(SyncFT)
         {
            return FTQueryDestroy(conversationID, queryKey, reqID, queryDestroyProc);
         }
      }
      internal static int QueryRows(Int32 conversationID, UInt32 queryKey, UInt32 reqID, 
        UInt32 firstRow, UInt32 rowNumber, FTQueryRowsProc queryRowsProc)
      {
         lock(SyncFT)
         {
            return FTQueryRows(conversationID, queryKey, reqID, firstRow, rowNumber, queryRowsProc);
         }
      }
      /// <summary>
      /// Decides by class ID whether to hold SyncFT. The check itself runs unlocked, and then the
      /// same native call is made either directly or inside the lock.
      /// </summary>
      internal static int SendTransactionExt(Int32 conversationID, FTTransactionID transID, EntityAction action, UInt32 classID,
              UInt32 keyID, IntPtr marketObject,
        FTSendTransactionResProcExt resProc, Int32 resClassRequired,
        IntPtr marketObjectMask, UInt32 reqID)
      {
         // When the native check returns exactly 1 for classID, the send runs without SyncFT, so
         // it neither waits for nor blocks other locking wrappers. The UInt32 classID widens
         // implicitly to long for this check.
         if (DTIsClassID_xSOLRIVIK(classID))
         {
            return FTSendTransactionExt(conversationID, transID, action, classID, keyID, marketObject,
                                        resProc, resClassRequired, marketObjectMask, reqID);
         }
         else
         {
            // Every other result of the check, 0 or anything besides 1, takes the locked path.
            lock (SyncFT)
            {
               return FTSendTransactionExt(conversationID, transID, action, classID, keyID, marketObject, 
                 resProc, resClassRequired, marketObjectMask, reqID);
            }
         }
      }
      /// <summary>
      /// transID is copied into native memory only. resProc is typed to receive an FTTransactionID
      /// and an FTQueryTransStatusStruct.
      /// </summary>
      internal static int QueryTransactionStatus(Int32 conversationID, UInt32 reqID, FTTransactionID transID,
        FTQueryTransStatusProc resProc, Int32 resClassRequired)
      {
         lock(SyncFT)
         {
            return FTQueryTransactionStatus(conversationID, reqID, transID, resProc, resClassRequired);
         }
      }
      //---------------- UI-SK -------
      internal static void SetTraceMiddle(String fileName, Int32 on)
      {
         lock(SyncFT)
         {
            FTSetTraceMiddle(fileName, on);
         }
      }
      internal static Int32 GetTraceMiddle()
      {
         lock(SyncFT)
         {
            return FTGetTraceMiddle();
         }
      }
      internal static void TraceMiddle(TraceLevel traceLevel, String fmt, String message)
      {
         lock(SyncFT)
         {
            FTTraceMiddle(traceLevel, fmt, message);
         }
      }
      /// <summary>
      /// Returns the native pointer as is, without SyncFT; GetGIDPSkel below does the same.
      /// </summary>
      internal static IntPtr GetModuleSkel()
      {
         return FTGetModuleSkel();
      }
      internal static IntPtr GetGIDPSkel()
      {
         return FTGetGIDPSkel();
      }
      /// <summary>
      /// Passes name and typeID with sk under the lock and returns the native pointer unconverted;
      /// nothing here turns it into an SKObjRec.
      /// </summary>
      internal static IntPtr FindObj(IntPtr sk, String name, Int32 typeID)
      {
         lock(SyncFT)
         {
            return FTFindObj(sk, name, typeID);
         }
      }
      internal static Int32 EnumConversationSocket(FTConversationSocketProc convSocketProc)
      {
         lock(SyncFT)
         {
            return FTEnumConversationSocket(convSocketProc);
         }
      }
      /// <summary>
      /// Sec and uSec are signed here, unlike the unsigned sec and usec of Select and SelectExt.
      /// </summary>
      internal static void SetSelectTimeout(Int32 Sec, Int32 uSec) 
      {
         lock(SyncFT)
         {
            FTSetSelectTimeout(Sec, uSec);
         }
      }

      /// <summary>
      /// Runs without SyncFT. Only a native result of exactly 1 gives true, so 0, -1 and 2 all give
      /// false.
      /// </summary>
      internal static bool DTIsClassID_xSOLRIVIK(long ClassID)
      {
         return FTDTIsClassID_xSOLRIVIK(ClassID) == 1;
      }
   }
}
