/*
 * Wraps Excel's COM objects in disposable classes, each of which owns one COM reference and
 * releases it on Dispose. All wrappers lock one shared static object, so COM access through them
 * is serialized across threads. Application is the entry point and either attaches to a running
 * Excel or starts a new one. From it, getters walk to workbooks, sheets, ranges and cells. Each
 * getter returns a new wrapper, or null when Excel returns null, and the caller must dispose it,
 * as WriteActiveCell does with nested using blocks.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace Zennorio.ExcelInterop
{
    public static partial class ExcelInterop
    {
        /// <summary>
        /// One lock serves every wrapper of every type, so all COM calls through this class run one
        /// at a time. Wrappers call each other while holding the lock, which works because Monitor
        /// locks are reentrant.
        /// </summary>
        private static readonly object syncLock = new object();

        /// <summary>
        /// Owns one COM reference. Dispose releases it with Marshal.ReleaseComObject exactly once
        /// and nulls the field; later calls are ignored. Every navigation method returns a fresh
        /// wrapper, so the caller owns and disposes it.
        /// </summary>
        public class ComDisposable<T> : IDisposable where T : class
        {
            private T instance;
            private bool isDisposed;

            internal ComDisposable(T t)
            {
                instance = t ?? throw new ArgumentNullException(nameof(t));
            }

            protected T Instance
            {
                get { lock (syncLock) { return instance; } }
            }

            public virtual void Dispose()
            {
                lock (syncLock)
                {
                    if (isDisposed)
                        return;

                    isDisposed = true;
                    // Decrements the runtime wrapper's reference count, so Excel can drop the
                    // object without waiting for garbage collection.
                    Marshal.ReleaseComObject(instance);
                    instance = null;
                }
            }

            protected void ThrowIfDisposed()
            {
                lock (syncLock)
                {
                    if (isDisposed)
                        throw new ObjectDisposedException(null);
                }
            }

            protected bool IsDisposed
            {
                get { lock (syncLock) { return isDisposed; } }
            }
        }

        public partial class Application : ComDisposable<Microsoft.Office.Interop.Excel.Application>
        {
            /// <summary>
            /// Attaches to the Excel instance registered in the Running Object Table;
            /// Marshal.GetActiveObject throws a COMException when none is registered.
            /// </summary>
            public static Application GetRunningApplication()
            {
                return new Application((Microsoft.Office.Interop.Excel.Application)Marshal.GetActiveObject("Excel.Application"));
            }

            public static Application StartNew()
            {
                var newApp = new Microsoft.Office.Interop.Excel.ApplicationClass();
                return new Application(newApp);
            }

            internal Workbooks GetWorkbooks()
            {
                lock (syncLock)
                {
                    ThrowIfDisposed();
                    var wbs = Instance.Workbooks;
                    // A null COM property yields null rather than an empty wrapper; the getters
                    // below follow the same pattern.
                    return wbs == null ? null : new Workbooks(wbs);
                }
            }

            internal Workbook GetActiveWorkbook()
            {
                lock (syncLock)
                {
                    ThrowIfDisposed();
                    var wb = Instance.ActiveWorkbook;
                    return wb == null ? null : new Workbook(wb);
                }
            }

            internal Range GetActiveCell()
            {
                lock (syncLock)
                {
                    ThrowIfDisposed();
                    var ra = Instance.ActiveCell;
                    return ra == null ? null : new Range(ra);
                }
            }

            public event Action<Application> WorkbookBeforeClose;

            private void OnWorkbookBeforeClose(Microsoft.Office.Interop.Excel.Workbook Wb, ref bool Cancel)
            {
                WorkbookBeforeClose?.Invoke(this);
            }


            /// <summary>
            /// Returns false after Dispose, when the workbooks can't be read, or on any exception,
            /// which is logged as a warning. It never throws.
            /// </summary>
            public bool IsInteropWorking
            {
                get
                {
                    lock (syncLock)
                    {
                        if (IsDisposed) return false;
                        try
                        {
                            // Reading the workbooks goes through COM as well, so an exited or
                            // disconnected Excel reports false here too.
                            using (var wbs = GetWorkbooks())
                                return wbs?.IsInteropWorking ?? false;
                        }
                        catch (Exception e)
                        {
                            Zennorio.Log.FLog.Warn("Office interop failure detected!", e);
                            return false;
                        }
                    }
                }
            }

            /// <summary>
            /// True only when there is an active workbook whose active sheet is a Worksheet. With
            /// no workbook open, or with a chart sheet active, the as-cast in GetActiveSheet gives
            /// null. Both intermediate wrappers are disposed before returning. Unlike
            /// IsInteropWorking, this lets exceptions propagate.
            /// </summary>
            public bool HasWorksheet
            {
                get
                {
                    lock (syncLock)
                    {
                        if (IsDisposed) return false;
                        using (var wb = GetActiveWorkbook())
                        using (var sh = wb?.GetActiveSheet())
                            return sh != null;
                    }
                }
            }

            /// <summary>
            /// Writes the value into the first cell of the active range when that cell is blank or
            /// canOverwrite is set, then optionally moves the selection. It returns false without
            /// writing when the cell holds non-blank content and overwrite is off. Example: the
            /// active cell is C5 (row 5, column 3) and the offsets are 1 and 0; the value goes to
            /// C5, then C6 is selected.
            /// </summary>
            public bool WriteActiveCell(object value, int postWriteRowOffset, int postWriteColOffset, bool canOverwrite)
            {
                lock (syncLock)
                {
                    ThrowIfDisposed();
                    using (var ra = GetActiveCell())
                    using (var cell = ra?.GetCell(1, 1))
                    {
                        if (cell == null)
                            return false;

                        // Whitespace-only content counts as empty, so it is replaced even without
                        // canOverwrite.
                        if (string.IsNullOrWhiteSpace(cell.Value?.ToString()) || canOverwrite)
                            cell.Value = value;
                        else
                            return false;

                        if (postWriteRowOffset == 0 && postWriteColOffset == 0)
                            return true;

                        // The sheet-wide Cells range uses absolute row and column numbers, so the
                        // target is computed from the active range's own Row and Column. If the
                        // target can't be resolved, the method returns false, although the value
                        // has already been written.
                        using (var sh = ra.GetWorksheet())
                        using (var cs = sh?.GetCells())
                        using (var newActiveCell = cs?.GetCell(ra.Row + postWriteRowOffset, ra.Column + postWriteColOffset))
                        {
                            if (newActiveCell == null)
                                return false;

                            newActiveCell.Select();
                            return true;
                        }
                    }
                }
            }
        }


        internal class Workbooks : ComDisposable<Microsoft.Office.Interop.Excel.Workbooks>
        {
            internal Workbooks(Microsoft.Office.Interop.Excel.Workbooks wb) : base(wb) { }

            internal Workbook AddNew()
            {
                lock (syncLock)
                {
                    ThrowIfDisposed();
                    var wb = Instance.Add(Type.Missing);
                    return wb == null ? null : new Workbook(wb);
                }
            }

            internal Workbook OpenFile(string filename)
            {
                lock (syncLock)
                {
                    ThrowIfDisposed();
                    // Type.Missing leaves every optional argument of Workbooks.Open at Excel's
                    // default.
                    var wb = Instance.Open(filename, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    return wb == null ? null : new Workbook(wb);
                }
            }

            internal bool IsInteropWorking
            {
                get
                {
                    lock (syncLock)
                    {
                        ThrowIfDisposed();
                        try
                        {
                            // Reading Count is a cheap round trip through COM; the value is
                            // discarded, and only whether the call throws matters. ThrowIfDisposed
                            // runs before the try, so a disposed wrapper still throws.
                            Instance.Count.ToString();
                            return true;
                        }
                        catch (Exception e)
                        {
                            Zennorio.Log.FLog.Warn("Office interop failure detected!", e);
                            return false;
                        }
                    }
                }
            }

            /// <summary>
            /// Takes the shared lock again around base.Dispose; because the lock is reentrant, this
            /// simply nests.
            /// </summary>
            public override void Dispose()
            {
                lock (syncLock)
                {
                    base.Dispose();
                }
            }
        }


        internal class Workbook : ComDisposable<Microsoft.Office.Interop.Excel.Workbook>
        {
            internal Workbook(Microsoft.Office.Interop.Excel.Workbook wb) : base(wb) { }

            internal Sheets GetSheets()
            {
                lock (syncLock)
                {
                    ThrowIfDisposed();
                    var shs = Instance.Sheets;
                    return shs == null ? null : new Sheets(shs);
                }
            }

            internal Worksheet GetActiveSheet()
            {
                lock (syncLock)
                {
                    ThrowIfDisposed();
                    // Active sheets that aren't Worksheets, such as chart sheets, come back as
                    // null.
                    var sh = Instance.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                    return sh == null ? null : new Worksheet(sh);
                }
            }

            public override void Dispose()
            {
                lock (syncLock)
                {
                    base.Dispose();
                }
            }
        }


        internal class Sheets : ComDisposable<Microsoft.Office.Interop.Excel.Sheets>
        {
            internal Sheets(Microsoft.Office.Interop.Excel.Sheets sh) : base(sh) { }

            internal int Count
            {
                get { lock (syncLock) { ThrowIfDisposed(); return Instance.Count; } }
            }

            /// <summary>
            /// Indexes follow Excel's 1-based sheet order, which GetFirstWorksheet relies on by
            /// passing 1.
            /// </summary>
            internal Worksheet GetWorksheet(int index)
            {
                lock (syncLock)
                {
                    ThrowIfDisposed();
                    var sh = Instance[index] as Microsoft.Office.Interop.Excel.Worksheet;
                    return sh == null ? null : new Worksheet(sh);
                }
            }

            internal Worksheet GetFirstWorksheet()
            {
                return GetWorksheet(1);
            }

            internal Worksheet AddNew()
            {
                lock (syncLock)
                {
                    ThrowIfDisposed();
                    // Add returns an object, which is wrapped only if it is a Worksheet.
                    var sh = Instance.Add() as Microsoft.Office.Interop.Excel.Worksheet;
                    return sh == null ? null : new Worksheet(sh);
                }
            }

            internal bool IsInteropWorking
            {
                get
                {
                    lock (syncLock)
                    {
                        ThrowIfDisposed();
                        try
                        {
                            Instance.Count.ToString();
                            return true;
                        }
                        catch (Exception e)
                        {
                            Zennorio.Log.FLog.Warn("Office interop failure detected!", e);
                            return false;
                        }
                    }
                }
            }
        }

        internal class Worksheet : ComDisposable<Microsoft.Office.Interop.Excel.Worksheet>
        {
            internal Worksheet(Microsoft.Office.Interop.Excel.Worksheet sh) : base(sh) { }

            internal string Name
            {
                get { lock (syncLock) { ThrowIfDisposed(); return Instance.Name; } }
                set { lock (syncLock) { ThrowIfDisposed(); Instance.Name = value; } }
            }

            internal Range GetCells()
            {
                lock (syncLock)
                {
                    ThrowIfDisposed();
                    var ra = Instance.Cells;
                    return ra == null ? null : new Range(ra);
                }
            }

            internal Workbook GetWorkbook()
            {
                lock (syncLock)
                {
                    ThrowIfDisposed();
                    // A worksheet's Parent is its workbook; it comes back as an object and is cast
                    // here.
                    var wb = Instance.Parent;
                    return wb == null ? null : new Workbook((Microsoft.Office.Interop.Excel.Workbook)wb);
                }
            }
        }
        

        internal class Range : ComDisposable<Microsoft.Office.Interop.Excel.Range>
        {
            internal Range(Microsoft.Office.Interop.Excel.Range ra) : base(ra) { }

            internal int Count
            {
                get { lock (syncLock) { ThrowIfDisposed(); return Instance.Count; } }
            }

            internal int Row
            {
                get { lock (syncLock) { ThrowIfDisposed(); return Instance.Row; } }
            }

            internal int Column
            {
                get { lock (syncLock) { ThrowIfDisposed(); return Instance.Column; } }
            }

            internal Worksheet GetWorksheet()
            {
                lock (syncLock)
                {
                    ThrowIfDisposed();
                    var sh = Instance.Worksheet;
                    return sh == null ? null : new Worksheet(sh);
                }
            }

            internal Cell GetCell(int row, int col)
            {
                lock (syncLock)
                {
                    ThrowIfDisposed();
                    // The indexer yields an object; anything that isn't a Range gives null.
                    var ra = Instance[row, col] as Microsoft.Office.Interop.Excel.Range;
                    return ra == null ? null : new Cell(ra);
                }
            }
        }

        internal class Cell : ComDisposable<Microsoft.Office.Interop.Excel.Range>
        {
            internal Cell(Microsoft.Office.Interop.Excel.Range ra) : base(ra) { }

            internal object Value
            {
                get { lock (syncLock) { ThrowIfDisposed(); return Instance.Value; } }
                set { lock (syncLock) { ThrowIfDisposed(); Instance.Value = value; } }
            }

            internal void Clear(bool keepFormatting)
            {
                lock (syncLock)
                {
                    ThrowIfDisposed();

                    // ClearContents keeps the formatting, while Clear removes both contents and
                    // formatting.
                    if (keepFormatting)
                        Instance.ClearContents();
                    else
                        Instance.Clear();
                }
            }

            internal void Select()
            {
                lock (syncLock)
                {
                    ThrowIfDisposed();
                    Instance.Select();
                }
            }
        }

        public static bool IsExcelInstalled()
        {
            // Checks only that the Excel ProgID is registered; Excel does not need to be running.
            var xlType = Type.GetTypeFromProgID("Excel.Application");
            return xlType != null;
        }

        public static bool IsExcelRunning()
        {
            // Matches processes by the name EXCEL, and disposes each Process object once the count
            // is taken.
            var xlProcesses = Process.GetProcessesByName("EXCEL");
            var isRunning = xlProcesses != null && xlProcesses.Length != 0;
            xlProcesses?.ToList().ForEach(p => p.Dispose());
            return isRunning;
        }

        public static void CollectUnreferencedComObjects()
        {
            // Collects, then waits for pending finalizers, so that wrappers of COM objects no
            // longer referenced are finalized before this method returns.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
