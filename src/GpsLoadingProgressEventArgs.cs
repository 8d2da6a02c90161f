/*
 * Carries one progress report for GPS loading: file counts, overall and per-stage percentages as
 * doubles, the current stage and a description. All values are fixed when the constructor runs.
 * The integer percentages are computed from the doubles on each read.
 */
using System;

namespace MapPhotoExplorer
{
    /// <summary>
    /// gps情報読み込み進捗情報を格納するクラス
    /// </summary>
    public class GpsLoadingProgressEventArgs : EventArgs
    {
        /// <summary>
        /// 処理済みファイル数
        /// </summary>
        public int ProcessedFiles { get; }
        
        /// <summary>
        /// 合計ファイル数
        /// </summary>
        public int TotalFiles { get; }
        
        /// <summary>
        /// 全体の進捗率（0-100%の小数値）
        /// </summary>
        public double PercentageDouble { get; }
        
        /// <summary>
        /// 全体の進捗率（0-100%の整数値）
        /// </summary>
        public int Percentage => (int)Math.Round(PercentageDouble);
        
        /// <summary>
        /// 現在の処理ステージにおける個別の進捗率（0-100%の小数値）
        /// </summary>
        public double DetailProgressDouble { get; }
        
        /// <summary>
        /// 現在の処理ステージにおける個別の進捗率（0-100%の整数値）
        /// </summary>
        public int DetailProgress => (int)Math.Round(DetailProgressDouble);
        
        /// <summary>
        /// 現在の処理ステージ
        /// </summary>
        public ProgressStage Stage { get; }
        
        /// <summary>
        /// 処理ステージの説明
        /// </summary>
        public string StageDescription { get; }

        /// <summary>
        /// Stores every argument as given, with no range or consistency checks, so callers must
        /// keep percentages within 0-100 and processed counts within the total themselves.
        /// </summary>
        public GpsLoadingProgressEventArgs(
            int processedFiles,
            int totalFiles,
            double overallPercentage,
            double detailProgress,
            ProgressStage stage = ProgressStage.GpsLoading,
            string stageDescription = "")
        {
            ProcessedFiles = processedFiles;
            TotalFiles = totalFiles;
            // Percentage rounds this with Math.Round's default to-even rule, so 62.5 reads as 62
            // and 63.5 as 64.
            PercentageDouble = overallPercentage;
            // DetailProgress rounds this value the same way.
            DetailProgressDouble = detailProgress;
            Stage = stage;
            StageDescription = stageDescription;
        }
    }
}
