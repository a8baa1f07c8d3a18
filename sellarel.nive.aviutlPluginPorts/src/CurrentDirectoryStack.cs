/*
 * Keeps a process-wide stack of current directories in one shared instance, so callers can switch
 * the working directory and later restore it in last-in, first-out order. Push saves the current
 * directory and then changes it; Pop returns to the most recently saved one.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace sellarel.nive.aviutlPluginPorts
{
    /// <summary>
    /// カレントディレクトリのスタック管理クラス
    /// </summary>
    public class CurrentDirectoryStack
    {
        /// <summary>
        /// シングルトンクラスのインスタンスを格納する変数
        /// </summary>
        static readonly CurrentDirectoryStack _instance = new CurrentDirectoryStack();

        /// <summary>
        /// シングルトンクラスのインスタンスを取得するプロパティ
        /// </summary>
        public static CurrentDirectoryStack Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// カレントディレクトリ（絶対パス）のスタック
        /// </summary>
        private Stack<String> _curDirStack = new Stack<string>();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        private CurrentDirectoryStack()
        {
        }

        /// <summary>
        /// カレントディレクトリの変更をスタックする
        /// </summary>
        /// <param name="dirPath">変更するディレクトリのパス</param>
        /// <returns>変更できたかどうか</returns>
        public Boolean Push(String dirPath)
        {
            try
            {
                // The old directory is saved before the change, so it stays on the stack even when
                // SetCurrentDirectory fails and false is returned; a matching Pop then simply
                // restores it.
                _curDirStack.Push(Directory.GetCurrentDirectory());
                Directory.SetCurrentDirectory(dirPath);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// カレントディレクトリの変更を破棄する
        /// </summary>
        /// <returns>戻せたかどうか</returns>
        public Boolean Pop()
        {
            try
            {
                // Popping an empty stack throws, and false is returned; a saved directory that no
                // longer exists also fails, and its entry is discarded anyway.
                Directory.SetCurrentDirectory(_curDirStack.Pop());
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
