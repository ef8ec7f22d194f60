/*
 * Serializable record of tasks found in one file's comments, holding the file path, a timestamp, a
 * match flag and each task's text with its line and character position.
 */
using System;
using System.Collections.Generic;

namespace Dravidor.LanguageServices.Interfaces
{
    [Serializable]
    public class CommentBasedTaskCollection
    {
        public string FilePath;
        public DateTime Timestamp;
        public bool Matched;
        public List<Task> Tasks = new List<Task>();

        [Serializable]
        public struct Task
        {
            public string Text;
            public int Line;
            public int Character;
        }
    }
}
