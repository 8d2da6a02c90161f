/*
 * Shows the Windows save dialog with an extra combo box for choosing between UTF-8 and Shift_JIS.
 * ShowDialog reads the public properties, creates the COM dialog, turns Filter into file types,
 * adds the encoding group through the customize interface, and then shows it. Only after a
 * confirmed choice does it write FileName, SelectedFilterIndex and UseShiftJis back. The private
 * COM interfaces below declare their methods in native vtable order, because calls are dispatched
 * by position, so reordering or removing a member breaks every call after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace MapPhotoExplorer.Helpers
{
    /// <summary>
    /// 文字コード（UTF-8 / Shift_JIS）を選べる保存ダイアログ。
    /// The Windows common item dialog (IFileSaveDialog) with a combo box added through
    /// IFileDialogCustomize.
    /// </summary>
    public class CustomSaveFileDialog
    {
        /// <summary>
        /// IDs for the added group and combo box; each added control needs its own ID, and the
        /// combo ID is used again after Show to read the choice.
        /// </summary>
        private const uint EncodingGroupId = 100;
        private const uint EncodingComboId = 101;
        /// <summary>
        /// Item IDs of the two combo entries; the item read back after Show is compared only with
        /// ShiftJisItem, so any other value counts as UTF-8.
        /// </summary>
        private const int Utf8Item = 0;
        private const int ShiftJisItem = 1;
        /// <summary>
        /// Option bits OR-ed into the dialog's existing options: ask before overwriting, return
        /// only file-system items, and require the folder to exist.
        /// </summary>
        private const uint FOS_OVERWRITEPROMPT = 0x2;
        private const uint FOS_FORCEFILESYSTEM = 0x40;
        private const uint FOS_PATHMUSTEXIST = 0x800;
        /// <summary>
        /// Makes GetDisplayName return a plain file-system path rather than a display string.
        /// </summary>
        private const uint SIGDN_FILESYSPATH = 0x80058000;

        /// <summary>ファイル名（ダイアログを閉じた後は選ばれたフルパス）</summary>
        public string FileName { get; set; } = string.Empty;

        /// <summary>"説明|*.csv|説明|*.csv" 形式のフィルター</summary>
        public string Filter { get; set; } = string.Empty;

        /// <summary>
        /// Left empty, the dialog keeps its default title.
        /// </summary>
        public string Title { get; set; } = string.Empty;

        /// <summary>最初に選ぶフィルター（1 から）</summary>
        public int FilterIndex { get; set; } = 1;

        /// <summary>
        /// Used only when the shell can parse it into an item; otherwise the dialog opens in a
        /// folder of its own choosing.
        /// </summary>
        public string InitialDirectory { get; set; } = string.Empty;

        /// <summary>文字コードの初期選択を Shift_JIS にする</summary>
        public bool DefaultUseShiftJis { get; set; }

        /// <summary>Shift_JIS が選ばれた</summary>
        public bool UseShiftJis { get; private set; }

        /// <summary>選ばれたフィルター（1 から）</summary>
        public int SelectedFilterIndex { get; private set; }

        /// <summary>ダイアログを表示し、保存先が選ばれたら true</summary>
        public bool ShowDialog(nint hwnd)
        {
            // The finally block below releases this object whether Show succeeds, is cancelled or
            // throws.
            var dialog = (IFileSaveDialog)new FileSaveDialogCoClass();
            try
            {
                string[] parts = Filter.Split('|');
                // Pairs of pieces become name/spec entries, so "CSV|*.csv|Text|*.txt" gives two
                // specs. Integer division drops a trailing unpaired piece, and an empty Filter
                // splits into one piece and gives no specs.
                var specs = Enumerable.Range(0, parts.Length / 2)
                    .Select(i => new COMDLG_FILTERSPEC { pszName = parts[i * 2], pszSpec = parts[i * 2 + 1] })
                    .ToArray();
                if (specs.Length > 0)
                {
                    dialog.SetFileTypes((uint)specs.Length, specs);
                    // FilterIndex is 1-based and is clamped to the spec count: 0 selects the first
                    // type, and 5 with two specs selects the second.
                    dialog.SetFileTypeIndex((uint)Math.Clamp(FilterIndex, 1, specs.Length));
                    // The default extension is the first spec's first pattern without the leading
                    // "*.": "*.csv;*.txt" gives "csv".
                    dialog.SetDefaultExtension(specs[0].pszSpec.Split(';')[0].TrimStart('*', '.'));
                }
                // The current options are read first, so the dialog's own defaults stay set
                // alongside the added bits.
                dialog.GetOptions(out uint options);
                dialog.SetOptions(options | FOS_OVERWRITEPROMPT | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST);
                if (!string.IsNullOrEmpty(Title))
                {
                    dialog.SetTitle(Title);
                }
                if (!string.IsNullOrEmpty(FileName))
                {
                    dialog.SetFileName(FileName);
                }
                if (!string.IsNullOrEmpty(InitialDirectory)
                    && SHCreateItemFromParsingName(InitialDirectory, IntPtr.Zero, typeof(IShellItem).GUID, out IShellItem folder) == 0)
                {
                    dialog.SetFolder(folder);
                }

                // The customize interface is a cast of the same COM object; its controls must be
                // added before Show is called.
                var customize = (IFileDialogCustomize)dialog;
                customize.StartVisualGroup(EncodingGroupId, LocalizationHelper.JpEn("文字コード:", "Encoding:"));
                customize.AddComboBox(EncodingComboId);
                customize.AddControlItem(EncodingComboId, Utf8Item, "UTF-8");
                customize.AddControlItem(EncodingComboId, ShiftJisItem, "Shift_JIS");
                customize.EndVisualGroup();
                // The initial selection can only be set after both items exist.
                customize.SetSelectedControlItem(EncodingComboId, DefaultUseShiftJis ? ShiftJisItem : Utf8Item);

                // Because of PreserveSig, Show returns an HRESULT instead of throwing; cancelling
                // gives a nonzero value, and no property is changed.
                if (dialog.Show(hwnd) != 0)
                {
                    return false; // 取り消し
                }

                dialog.GetResult(out IShellItem result);
                // The path is a COM-allocated string; the finally frees it even if the conversion
                // throws.
                result.GetDisplayName(SIGDN_FILESYSPATH, out IntPtr pathPointer);
                try
                {
                    FileName = Marshal.PtrToStringUni(pathPointer) ?? string.Empty;
                }
                finally
                {
                    Marshal.FreeCoTaskMem(pathPointer);
                }
                dialog.GetFileTypeIndex(out uint typeIndex);
                // 1-based like FilterIndex, giving the type chosen when the dialog closed.
                SelectedFilterIndex = (int)typeIndex;
                customize.GetSelectedControlItem(EncodingComboId, out int encoding);
                UseShiftJis = encoding == ShiftJisItem;
                // False only if the shell gave back an empty path.
                return !string.IsNullOrEmpty(FileName);
            }
            finally
            {
                Marshal.ReleaseComObject(dialog);
            }
        }

        /// <summary>
        /// DllImport keeps PreserveSig at true, so this returns an HRESULT, 0 on success, instead
        /// of throwing.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(
            string pszPath, IntPtr pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItem ppv);

        /// <summary>
        /// Matches the native filter spec: two wide-string pointers, name first and then pattern.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct COMDLG_FILTERSPEC
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pszName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pszSpec;
        }

        /// <summary>
        /// ComImport with this class GUID lets new create the shell save dialog through COM.
        /// </summary>
        [ComImport, Guid("C0B4E2F3-BA21-4773-8DBA-335EC946EB8B")]
        private class FileSaveDialogCoClass
        {
        }

        /// <summary>IFileSaveDialog (the IFileDialog part, in vtable order)</summary>
        [ComImport, Guid("84bccd23-5fde-4cdb-aea4-af64b83d78ab"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileSaveDialog
        {
            /// <summary>
            /// The only member here that returns its HRESULT; the others throw on failure.
            /// </summary>
            [PreserveSig] int Show(IntPtr hwndOwner);
            void SetFileTypes(uint cFileTypes, [MarshalAs(UnmanagedType.LPArray)] COMDLG_FILTERSPEC[] rgFilterSpec);
            void SetFileTypeIndex(uint iFileType);
            void GetFileTypeIndex(out uint piFileType);
            void Advise(IntPtr pfde, out uint pdwCookie);
            void Unadvise(uint dwCookie);
            void SetOptions(uint fos);
            void GetOptions(out uint pfos);
            void SetDefaultFolder(IShellItem psi);
            void SetFolder(IShellItem psi);
            void GetFolder(out IShellItem ppsi);
            void GetCurrentSelection(out IShellItem ppsi);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
            void GetResult(out IShellItem ppsi);
            void AddPlace(IShellItem psi, int fdap);
            void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);
        }

        /// <summary>IFileDialogCustomize, in vtable order up to the members used</summary>
        [ComImport, Guid("e6fdd21a-163f-4975-9c8c-a69f1ba37034"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialogCustomize
        {
            void EnableOpenDropDown(uint dwIDCtl);
            void AddMenu(uint dwIDCtl, [MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
            void AddPushButton(uint dwIDCtl, [MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
            void AddComboBox(uint dwIDCtl);
            void AddRadioButtonList(uint dwIDCtl);
            void AddCheckButton(uint dwIDCtl, [MarshalAs(UnmanagedType.LPWStr)] string pszLabel, bool bChecked);
            void AddEditBox(uint dwIDCtl, [MarshalAs(UnmanagedType.LPWStr)] string pszText);
            void AddSeparator(uint dwIDCtl);
            void AddText(uint dwIDCtl, [MarshalAs(UnmanagedType.LPWStr)] string pszText);
            void SetControlLabel(uint dwIDCtl, [MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
            void GetControlState(uint dwIDCtl, out uint pdwState);
            void SetControlState(uint dwIDCtl, uint dwState);
            void GetEditBoxText(uint dwIDCtl, out IntPtr ppszText);
            void SetEditBoxText(uint dwIDCtl, [MarshalAs(UnmanagedType.LPWStr)] string pszText);
            void GetCheckButtonState(uint dwIDCtl, out bool pbChecked);
            void SetCheckButtonState(uint dwIDCtl, bool bChecked);
            void AddControlItem(uint dwIDCtl, int dwIDItem, [MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
            void RemoveControlItem(uint dwIDCtl, int dwIDItem);
            void RemoveAllControlItems(uint dwIDCtl);
            void GetControlItemState(uint dwIDCtl, int dwIDItem, out uint pdwState);
            void SetControlItemState(uint dwIDCtl, int dwIDItem, uint dwState);
            void GetSelectedControlItem(uint dwIDCtl, out int pdwIDItem);
            void SetSelectedControlItem(uint dwIDCtl, int dwIDItem);
            void StartVisualGroup(uint dwIDCtl, [MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
            void EndVisualGroup();
        }

        [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(IntPtr pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid bhid, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IntPtr ppv);
            void GetParent(out IShellItem ppsi);
            void GetDisplayName(uint sigdnName, out IntPtr ppszName);
            void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
            void Compare(IShellItem psi, uint hint, out int piOrder);
        }
    }
}
