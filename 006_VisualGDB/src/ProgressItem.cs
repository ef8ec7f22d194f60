/*
 * Defines serializable records for progress and events: log messages, background index progress,
 * file-table operations, and parse-stage start and end events. They share a Path field and a
 * Timestamp that is set from local time when the object is constructed. Each ToString produces a
 * short display line. The percentage forms use integer division and show 0 when the total is 0.
 * FileOperationProgress alone defines value equality, so equal reports can be recognized as
 * repeats.
 */
using System;

[Serializable]
public abstract class ProgressItem {
    public string Path;

    /// <summary>
    /// Set by the field initializer when the item is constructed; no subclass overwrites it.
    /// </summary>
    public System.DateTime Timestamp = System.DateTime.Now;

    [Serializable]
    public class MessageItem : ProgressItem {
        public string Text;

        public int Level;

        public override string ToString() {
            return Text;
        }
    }

    [Serializable]
    public class IndexProgress : ProgressItem {
        public readonly CppEngine.BackgroundIndexOperation Operation;

        public readonly CppEngine.BackgroundOperationStatus Status;

        // File being worked on or relevant to the operation
        public readonly string FileName;

        // Units of work done in the task
        public readonly int Done;

        // Total units of work
        public readonly int Total;

        /// <summary>
        /// Only code in this assembly can create these; all fields are readonly once set here.
        /// </summary>
        internal IndexProgress(string path, CppEngine.BackgroundIndexOperation operation, CppEngine.BackgroundOperationStatus status, string fileName, int done, int total) {
            Path = path;
            Status = status;
            Operation = operation;
            FileName = fileName;
            Done = done;
            Total = total;
        }

        public override string ToString() {
            // Percent is Done*100/Total in unchecked int arithmetic. For example, Done 3 and Total
            // 8 give 37, and Total 0 gives 0. Only the last segment of FileName is shown.
            return string.Format("[{3}%] {0} {1} {2}", Operation, Status, FileName == null ? "" : System.IO.Path.GetFileName(FileName), Total == 0 ? 0 : Done * 100 / Total);
        }
    }

    [Serializable]
    public class FileOperationProgress : ProgressItem {
        public readonly CppEngine.GlobalFileTableOperation Operation;

        // File being worked on or relevant to the operation
        public string FileName;

        // Units of work done in the task
        public readonly int Progress;

        // Total units of work
        public readonly int Total;

        internal FileOperationProgress(string path, CppEngine.GlobalFileTableOperation operation, string fileName, int progress, int total) {
            Path = path;
            Operation = operation;
            FileName = fileName;
            Progress = progress;
            Total = total;
        }

        // Describes the operation in progress, for the user
        public string StatusText {
            // Only scanning and checking for modifications produce text; every other operation
            // yields null.
            get { switch (Operation) {
                        case CppEngine.GlobalFileTableOperation.gftoScanningFile: return "Scanning " + FileName;

                        case CppEngine.GlobalFileTableOperation.gftoCheckingForModifications: return "Checking " + FileName + " for modifications";
                    }
                    return null; }
        }

        /// <summary>
        /// Two reports are equal when Operation, FileName (ordinal ==), Progress and Total all
        /// match. Path and Timestamp are ignored, so reports made at different times can compare
        /// equal.
        /// </summary>
        public override bool Equals(object obj) {
            var right = (obj as FileOperationProgress);            
            return ((((((right != null) && ((this.Operation == right.Operation) && (this.FileName == right.FileName)))
                        && (this.Progress == right.Progress))
                        && (this.Total == right.Total))));
        }

        /// <summary>
        /// Mixes the same four fields that Equals compares, with wrapping int arithmetic. A null
        /// FileName contributes 0 through the default comparer.
        /// </summary>
        public override int GetHashCode() {
            int hashCode = 675598795;
            hashCode = hashCode * -1521134295 + Operation.GetHashCode();
            hashCode = hashCode * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(FileName);
            hashCode = hashCode * -1521134295 + Progress.GetHashCode();
            hashCode = hashCode * -1521134295 + Total.GetHashCode();
            return hashCode;
        }

        public override string ToString() {
            // Uses the same percent formula as IndexProgress; for example, Progress 1 with Total 4
            // prints 25.
            return string.Format("[{2}%] {0} {1}", Operation, FileName == null ? "" : System.IO.Path.GetFileName(FileName), Total == 0 ? 0 : Progress * 100 / Total);
        }
    }

    [Serializable]
    public class ParseProgress : ProgressItem {
        public readonly string FileName;

        // The stage that was started or just finished
        public readonly CppEngine.FileParsingStage Stage;

        // Is this the start or end event?
        public readonly bool IsStarting;

        /// <summary>
        /// Stored as given; nothing in these types reads it.
        /// </summary>
        public readonly System.IntPtr ThreadHandle;

        public ParseProgress(string path, string fileName, CppEngine.FileParsingStage stage, bool isStarting, System.IntPtr threadHandle) {
            Path = path;
            FileName = fileName;
            Stage = stage;
            IsStarting = isStarting;
            ThreadHandle = threadHandle;
        }

        public override string ToString() {
            return string.Format("{0} {1} on {2}", IsStarting ? "Starting" : "Completed", Stage, FileName);
        }
    }
}
