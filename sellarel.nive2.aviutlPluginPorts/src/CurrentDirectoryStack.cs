/*
 * Provides one process-wide stack for changing the working directory and returning to the previous
 * one. Callers Push a folder before work that depends on it and Pop afterward. Both methods catch
 * every exception and return false instead.
 */
using System.Collections.Generic;
using System.IO;

namespace sellarel.nive2.aviutlPluginPorts
{
    /// <summary>
    /// カレントディレクトリスタック.
    /// </summary>
    /// シングルトンです。
    /// 
    /// 入力の最初にカレントディレクトリを設定し、終了時に元に戻すような使い方をすることを想定
    public class CurrentDirectoryStack
    {
        public static CurrentDirectoryStack Instance
        {
            get { return _instance; }
        }

        private CurrentDirectoryStack()
        {
        }
        public bool Push(string dirPath)
        {
            try
            {
                // The old directory is saved before the switch. If SetCurrentDirectory then
                // throws, that entry stays on the stack even though Push returns false.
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
        /// Goes back to the folder that was current before the last Push; an empty stack returns
        /// false.
        /// </summary>
        public bool Pop()
        {
            try
            {
                Directory.SetCurrentDirectory(_curDirStack.Pop());
            }
            catch
            {
                return false;
            }
            return true;
        }

        private Stack<string> _curDirStack = new Stack<string>();
        private static readonly CurrentDirectoryStack _instance = new CurrentDirectoryStack();
    }
}
