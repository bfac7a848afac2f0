/*
 * Declares the managed bindings for a licensed, creatable ActiveX control: a coclass wrapper, the
 * dispatch interface whose members it exposes, the outgoing event interface, and one delegate type
 * per event. Each method on QlikOCXClass is an extern runtime call that the interop layer turns
 * into an IDispatch invoke keyed by its DispId, so the DispIds on the class and on _DQlikOCX must
 * stay identical. Events flow the other way: the control calls members of _DQlikOCXEvents on a
 * sink, which the runtime routes to handlers of the matching delegate types. CS1591 is suppressed
 * because the public members carry no XML documentation.
 */
#pragma warning disable CS1591

namespace QlikOCXLib
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    
    
    /// <summary>
    /// Wrapper object for control 'QlikOCX'.
    /// </summary>
    [TypeLibType(TypeLibTypeFlags.FCanCreate | TypeLibTypeFlags.FLicensed | TypeLibTypeFlags.FControl)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("A806E1D7-B077-415E-AF08-28AFE10DDF4A")]
    [ComSourceInterfaces("QlikOCXLib._DQlikOCXEvents\0\0")]
    [ComImport()]
    public class QlikOCXClass : _DQlikOCX, QlikOCX, _DQlikOCXEvents_Event
    {
        /// <summary>
        /// Both string defaults are copied into each caller at compile time, so OpenDocument("a")
        /// sends "a", "" and "" as three BSTRs; changing a default here only reaches callers after
        /// they are recompiled.
        /// </summary>
        [DispId(3)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern QlikView.Doc OpenDocument([In] [MarshalAs(UnmanagedType.BStr)] string DocName, [In] [MarshalAs(UnmanagedType.BStr)] string UserName = "", [In] [MarshalAs(UnmanagedType.BStr)] string Password = "");
        
        /// <summary>
        /// The result arrives as an Automation boolean and is converted to a managed bool by the
        /// interop layer.
        /// </summary>
        [DispId(7)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public virtual extern bool HasOpenDocument();
        
        /// <summary>
        /// Serial and Key are passed as BSTRs and not altered; the bool result reports the
        /// control's answer to the registration attempt.
        /// </summary>
        [DispId(9)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public virtual extern bool SetRegistration([In] [MarshalAs(UnmanagedType.BStr)] string Serial, [In] [MarshalAs(UnmanagedType.BStr)] string Key);
        
        /// <summary>
        /// AccessMode is sent as a raw int with no range check on the managed side; omitting the
        /// trailing arguments sends true, "" and "", so OpenDocumentEx("a", 0) equals
        /// OpenDocumentEx("a", 0, true, "", "").
        /// </summary>
        [DispId(10)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern QlikView.Doc OpenDocumentEx([In] [MarshalAs(UnmanagedType.BStr)] string DocName, [In] int AccessMode, [In] bool AllowDialog = true, [In] [MarshalAs(UnmanagedType.BStr)] string UserName = "", [In] [MarshalAs(UnmanagedType.BStr)] string Password = "");
        
        [DispId(13)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern QlikView.Doc CreateDocument();
        
        /// <summary>
        /// Whatever object is passed is handed to the control as an IDispatch pointer, so it must
        /// be reachable through IDispatch.
        /// </summary>
        [DispId(14)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public virtual extern void ScanFrame([MarshalAs(UnmanagedType.IDispatch)] object Frame);
        
        /// <summary>
        /// Takes no arguments and returns nothing; any effect lies entirely inside the control.
        /// </summary>
        [DispId(20)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public virtual extern void LockPaint();
        
        [DispId(21)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public virtual extern void UnlockPaint();
        
        /// <summary>
        /// The accessor comes back through the out parameter, not a return value, so callers must
        /// declare a variable to receive it.
        /// </summary>
        [DispId(22)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public virtual extern void CreateCellDataAccessor([In] [MarshalAs(UnmanagedType.Interface)] QlikView.IArrayOfArrayOfRCCell Cells, [MarshalAs(UnmanagedType.Interface)] out ICellDataAccessor pAccessor);
        
        /// <summary>
        /// -552 is the standard dispatch id for an ActiveX control's About box, so containers can
        /// find it without knowing this type.
        /// </summary>
        [DispId(-552)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public virtual extern void AboutBox();
        
        /// <summary>
        /// UnmanagedType.Struct on an object marshals it as a VARIANT, and ref lets the callee
        /// replace the URL value the caller sees after the call returns.
        /// </summary>
        [DispId(104)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        public virtual extern void OnDownloadComplete([MarshalAs(UnmanagedType.IDispatch)] object lpDisp, [MarshalAs(UnmanagedType.Struct)] ref object URL);
    }
    
    /// <summary>
    /// Declared as IDispatch-only, so members are reached by DispId through Invoke instead of by
    /// vtable slot; reordering members is harmless, but renumbering a DispId redirects the call.
    /// </summary>
    [TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDispatchable)]
    [Guid("00C69217-9033-4323-93B4-709074FF6302")]
    [ComImport()]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _DQlikOCX
    {
        [DispId(3)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        QlikView.Doc OpenDocument([In] [MarshalAs(UnmanagedType.BStr)] string DocName, [In] [MarshalAs(UnmanagedType.BStr)] string UserName = "", [In] [MarshalAs(UnmanagedType.BStr)] string Password = "");
        
        [DispId(7)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        bool HasOpenDocument();
        
        [DispId(9)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        bool SetRegistration([In] [MarshalAs(UnmanagedType.BStr)] string Serial, [In] [MarshalAs(UnmanagedType.BStr)] string Key);
        
        [DispId(10)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        QlikView.Doc OpenDocumentEx([In] [MarshalAs(UnmanagedType.BStr)] string DocName, [In] int AccessMode, [In] bool AllowDialog = true, [In] [MarshalAs(UnmanagedType.BStr)] string UserName = "", [In] [MarshalAs(UnmanagedType.BStr)] string Password = "");
        
        [DispId(13)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        QlikView.Doc CreateDocument();
        
        [DispId(14)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void ScanFrame([MarshalAs(UnmanagedType.IDispatch)] object Frame);
        
        [DispId(20)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void LockPaint();
        
        [DispId(21)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void UnlockPaint();
        
        [DispId(22)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void CreateCellDataAccessor([In] [MarshalAs(UnmanagedType.Interface)] QlikView.IArrayOfArrayOfRCCell Cells, [MarshalAs(UnmanagedType.Interface)] out ICellDataAccessor pAccessor);
        
        [DispId(-552)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void AboutBox();
        
        [DispId(104)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void OnDownloadComplete([MarshalAs(UnmanagedType.IDispatch)] object lpDisp, [MarshalAs(UnmanagedType.Struct)] ref object URL);
    }
    
    /// <summary>
    /// Outgoing interface the control calls on connected sinks; ref parameters let a handler write
    /// a value that the control reads back once the call returns.
    /// </summary>
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [Guid("72403B8E-8BC3-4BC5-8851-8F1A2F2A90E1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComImport()]
    public interface _DQlikOCXEvents
    {
        /// <summary>
        /// OkToContinue is passed by reference so the handler can change it before the control
        /// continues.
        /// </summary>
        [DispId(1)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void OnContextMenu([MarshalAs(UnmanagedType.BStr)] string ContextObject, int ContextMenu, ref short OkToContinue);
        
        /// <summary>
        /// Both MenuCommand and OkToContinue are by reference, so a handler may replace the command
        /// as well as answer whether to go on.
        /// </summary>
        [DispId(2)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void OnContextMenuCommand([MarshalAs(UnmanagedType.BStr)] string ContextObject, ref int MenuCommand, ref short OkToContinue);
        
        [DispId(3)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void OnMacro([MarshalAs(UnmanagedType.BStr)] string MacroName, ref short OkToContinue);
        
        [DispId(4)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void OnMouseOver();
        
        /// <summary>
        /// Carries no arguments; handlers must query the control themselves to learn what changed.
        /// </summary>
        [DispId(5)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void OnDataChanged();
        
        /// <summary>
        /// Both strings arrive as BSTRs and are read-only to the handler.
        /// </summary>
        [DispId(6)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void OnQvEvent([MarshalAs(UnmanagedType.BStr)] string EventCategory, [MarshalAs(UnmanagedType.BStr)] string EventSource);
        
        [DispId(7)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void OnHtmlHelp(int HelpData, short HelpCommand, ref short OkToContinue);
        
        [DispId(8)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void OnCommand(int Command, ref short OkToContinue);
        
        /// <summary>
        /// Result is by reference, so the value a handler assigns is what the control receives as
        /// the outcome of the message.
        /// </summary>
        [DispId(9)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void OnMessage([MarshalAs(UnmanagedType.BStr)] string Text, [MarshalAs(UnmanagedType.BStr)] string Caption, int uType, ref int Result);
        
        /// <summary>
        /// Same shape as OnMessage, with Buttons passed by value and Result written back by
        /// reference.
        /// </summary>
        [DispId(10)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
        void OnReloadFailed([MarshalAs(UnmanagedType.BStr)] string Msg, [MarshalAs(UnmanagedType.BStr)] string Title, int Buttons, ref int Result);
    }
    
    /// <summary>
    /// Delegates are kept out of COM with ComVisible(false) because only the event interface
    /// crosses to the control.
    /// </summary>
    [ComVisible(false)]
    public delegate void _DQlikOCXEvents_OnCommandEventHandler(int Command, ref short OkToContinue);
    
    [ComVisible(false)]
    public delegate void _DQlikOCXEvents_OnContextMenuCommandEventHandler([MarshalAs(UnmanagedType.BStr)] string ContextObject, ref int MenuCommand, ref short OkToContinue);
    
    [ComVisible(false)]
    public delegate void _DQlikOCXEvents_OnContextMenuEventHandler([MarshalAs(UnmanagedType.BStr)] string ContextObject, int ContextMenu, ref short OkToContinue);
    
    [ComVisible(false)]
    public delegate void _DQlikOCXEvents_OnDataChangedEventHandler();
    
    [ComVisible(false)]
    public delegate void _DQlikOCXEvents_OnHtmlHelpEventHandler(int HelpData, short HelpCommand, ref short OkToContinue);
    
    [ComVisible(false)]
    public delegate void _DQlikOCXEvents_OnMacroEventHandler([MarshalAs(UnmanagedType.BStr)] string MacroName, ref short OkToContinue);
    
    /// <summary>
    /// Result behaves like OkToContinue in the other delegates: multicast handlers share one
    /// location and the final write wins.
    /// </summary>
    [ComVisible(false)]
    public delegate void _DQlikOCXEvents_OnMessageEventHandler([MarshalAs(UnmanagedType.BStr)] string Text, [MarshalAs(UnmanagedType.BStr)] string Caption, int uType, ref int Result);
    
    [ComVisible(false)]
    public delegate void _DQlikOCXEvents_OnMouseOverEventHandler();
    
    [ComVisible(false)]
    public delegate void _DQlikOCXEvents_OnQvEventEventHandler([MarshalAs(UnmanagedType.BStr)] string EventCategory, [MarshalAs(UnmanagedType.BStr)] string EventSource);
    
    /// <summary>
    /// Mirrors OnReloadFailed exactly, including the by-reference Result that a handler sets before
    /// returning.
    /// </summary>
    [ComVisible(false)]
    public delegate void _DQlikOCXEvents_OnReloadFailedEventHandler([MarshalAs(UnmanagedType.BStr)] string Msg, [MarshalAs(UnmanagedType.BStr)] string Title, int Buttons, ref int Result);
}
#pragma warning restore CS1591
