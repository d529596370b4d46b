/*
 * Declares shared enums and interfaces for the launcher: process handles, startup monitors,
 * installer phases and Java process roles, plus a COM callback interface for shell file
 * operations. It also holds the fixed legal and credit texts shown by the UI. The types here carry
 * no behavior of their own; implementers elsewhere supply it.
 */
using System;
using System.Drawing;
using System.IO.Compression;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SYRONEX
{
    internal enum BuddyArgumentKind { None, Known, Unknown }
    internal enum BuddySteamState { Unchanged, Exited, Changed }
    /// <summary>
    /// Implementers expose the process's Birth value and image path, report whether it has exited,
    /// judge its client role for a game and identity, and end it with TerminateAndWait, which
    /// returns a bool; Dispose releases the handle.
    /// </summary>
    internal interface IClientProcessHandle : IDisposable { long Birth { get; } string Image { get; } bool Exited { get; } bool ClientRole(string game, ClientIdentity identity); bool TerminateAndWait(); }
    /// <summary>
    /// COM takes the method order as the vtable layout, so reordering or removing members breaks
    /// native calls; PreserveSig makes each method return its HRESULT as an int instead of turning
    /// failures into exceptions.
    /// </summary>
    [ComImport,ComVisible(true),Guid("04b0f1a7-9490-44bc-96e1-4296a31252e2"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)] public interface IFileOperationProgressSink { [PreserveSig] int StartOperations(); [PreserveSig] int FinishOperations(int result); [PreserveSig] int PreRenameItem(uint flags,IntPtr item,IntPtr name); [PreserveSig] int PostRenameItem(uint flags,IntPtr item,IntPtr name,int result,IntPtr created); [PreserveSig] int PreMoveItem(uint flags,IntPtr item,IntPtr destination,IntPtr name); [PreserveSig] int PostMoveItem(uint flags,IntPtr item,IntPtr destination,IntPtr name,int result,IntPtr created); [PreserveSig] int PreCopyItem(uint flags,IntPtr item,IntPtr destination,IntPtr name); [PreserveSig] int PostCopyItem(uint flags,IntPtr item,IntPtr destination,IntPtr name,int result,IntPtr created); [PreserveSig] int PreDeleteItem(uint flags,IntPtr item); [PreserveSig] int PostDeleteItem(uint flags,IntPtr item,int result,IntPtr created); [PreserveSig] int PreNewItem(uint flags,IntPtr destination,IntPtr name); [PreserveSig] int PostNewItem(uint flags,IntPtr destination,IntPtr name,IntPtr template,uint attributes,int result,IntPtr created); [PreserveSig] int UpdateProgress(uint total,uint done); [PreserveSig] int ResetTimer(); [PreserveSig] int PauseTimer(); [PreserveSig] int ResumeTimer(); }
    internal enum SteamLaunchOptionsState { Ready, Unavailable, UnknownIdentity, Invalid }
    internal interface IGameStartupMonitor : IDisposable { void Start(); void Submitted(); void Fail(string message); }
    internal enum InstallerPhase { ValidatePackage, ReadArchive, Deploy, VerifyInstalledFiles, Complete }
    internal enum InstallerProgressUnit { None, Bytes, Files }
    internal enum JavaProcessRole { Unknown, Client, Server }
    /// <summary>
    /// The texts use CRLF line breaks; OptionalCredits starts with two CRLFs, so it can be appended
    /// directly after Statement as a separate paragraph.
    /// </summary>
    internal static class LegalContent
    {
        public const string Banner = "免费第三方辅助工具 · 非官方产品 · 尊重原作者版权";
        public const string Statement = "工具定位与版权说明\r\n\r\n橙子3D一键启用工具是免费、非官方的安装、配置与启用辅助工具，旨在简化 Viewpoint、ZombieBuddy 及相关组件的使用流程，不售卖上述模组或第三方资源。\r\n\r\n本工具不代表游戏开发商、模组作者或其他权利人，也不表示获得其官方认可或授权。Viewpoint、ZombieBuddy、光影包及相关组件的版权归各自作者或权利人所有，其使用与分发条件以原作者许可证和说明为准。\r\n\r\n模组本体通过原作者发布渠道获取。本工具提供的中文说明和管理功能，不改变第三方内容的版权及许可条件。请支持原作者，并遵守相关使用规定。\r\n\r\n正式核心包不包含第三方光影或原作者封面。请从作者渠道获取资源，导入个人光影不会改变原作者许可。";
        public const string OptionalCredits="\r\n\r\n可选游戏内汉化：阿木汉化JAVA版，版权归阿木，工坊 3810637496。第一人称射击扩展：Shoot to Thrill，版权归 kiro，工坊 3813032735。工具从作者工坊获取文件，不内置或改写上述作者 JAR。安装后仍需玩家核对并批准 Java 模组。";
    }
}
