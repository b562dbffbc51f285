// Small working replacement, written from its callers, of the framework's cache, file manager,
// paths and file helpers, on System.IO.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using NeonPlay.Io;
using NeonPlay.Io.Path;

namespace NeonPlay.Cache
{
    /// <summary>
    /// A file per URL in a folder of the persistent data path. A path handed out is held until it is
    /// disposed; a second caller of the same path is called back when it is released.
    /// </summary>
    public class CacheManager : Manager
    {
        public interface IFilePath
        {
            SystemPath Path { get; }

            bool Exists { get; }

            void WriteAndDispose(byte[] bytes, DefaultAsynchronousOperation operation);

            void Dispose();
        }

        private readonly Dictionary<string, Queue<Action<IFilePath>>> heldMap = new Dictionary<string, Queue<Action<IFilePath>>>();
        private FileManager fileManager;

        protected internal override void OnRegister()
        {
            base.OnRegister();
            fileManager = Initialiser.AcquireManager<FileManager>();
        }

        public SystemPath GetPath(string directory, string url, string extension)
        {
            string name = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
            return SystemPath.PersistentDataPath.AppendRelativePath(directory).AppendRelativePath(extension == null ? name : name + "." + extension);
        }

        public void GetPath(string directory, string url, Action<IFilePath> onComplete, string extension = null)
        {
            SystemPath path = GetPath(directory, url, extension);
            Queue<Action<IFilePath>> waiting;
            if (heldMap.TryGetValue(path.ToString(), out waiting))
            {
                waiting.Enqueue(onComplete);
            }
            else
            {
                heldMap.Add(path.ToString(), new Queue<Action<IFilePath>>());
                onComplete(new FilePath(this, path));
            }
        }

        /// <summary>Makes the folder and copies in the files bundled in StreamingAssets/asset beside the program.</summary>
        public void ExtractAssets(string asset, string directory)
        {
            string target = SystemPath.PersistentDataPath.AppendRelativePath(directory).ToString();
            System.IO.Directory.CreateDirectory(target);

            string bundled = System.IO.Path.Combine(AppContext.BaseDirectory, "StreamingAssets", asset);
            if (System.IO.Directory.Exists(bundled))
            {
                foreach (string file in System.IO.Directory.GetFiles(bundled))
                {
                    System.IO.File.Copy(file, System.IO.Path.Combine(target, System.IO.Path.GetFileName(file)), true);
                }
            }
        }

        private void Release(SystemPath path)
        {
            Queue<Action<IFilePath>> waiting = heldMap[path.ToString()];
            if (waiting.Count > 0)
            {
                waiting.Dequeue()(new FilePath(this, path));
            }
            else
            {
                heldMap.Remove(path.ToString());
            }
        }

        private sealed class FilePath : IFilePath
        {
            private readonly CacheManager cacheManager;

            public FilePath(CacheManager cacheManager, SystemPath path)
            {
                this.cacheManager = cacheManager;
                Path = path;
            }

            public SystemPath Path { get; private set; }

            public bool Exists
            {
                get { return File.Exists(Path); }
            }

            public void WriteAndDispose(byte[] bytes, DefaultAsynchronousOperation operation)
            {
                var writeOperation = new FilePathAsynchronousOperation<object>(this, operation.Complete, operation.OnFailed, true);
                cacheManager.fileManager.WriteFile(Path, bytes, writeOperation, false);
            }

            public void Dispose()
            {
                cacheManager.Release(Path);
            }
        }

        /// <summary>Disposes the path, when asked, before passing on the result or failure.</summary>
        public class FilePathAsynchronousOperation<T> : AsynchronousOperation<T>
        {
            private readonly IFilePath filePath;
            private readonly bool dispose;

            public FilePathAsynchronousOperation(IFilePath filePath, Action<T> onComplete, Action<string> onFailed, bool dispose)
                : base(onComplete, onFailed)
            {
                this.filePath = filePath;
                this.dispose = dispose;
            }

            public override void Complete(T result)
            {
                if (dispose)
                {
                    filePath.Dispose();
                }
                base.Complete(result);
            }

            public override void OnFailed(string error)
            {
                if (dispose)
                {
                    filePath.Dispose();
                }
                base.OnFailed(error);
            }
        }
    }
}

namespace NeonPlay.Io
{
    public class FileManager : Manager
    {
        /// <summary>Asynchronous: the work is done on the next frame.</summary>
        public void ReadFile(SystemPath path, AsynchronousOperation<byte[]> operation, bool asynchronous)
        {
            Run(asynchronous, () =>
            {
                byte[] data;
                try
                {
                    data = System.IO.File.ReadAllBytes(path.ToString());
                }
                catch (Exception exception)
                {
                    operation.OnFailed(exception.Message);
                    return;
                }
                operation.Complete(data);
            });
        }

        public void WriteFile(SystemPath path, byte[] bytes, AsynchronousOperation<object> operation, bool asynchronous)
        {
            Run(asynchronous, () =>
            {
                try
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path.ToString()));
                    System.IO.File.WriteAllBytes(path.ToString(), bytes);
                }
                catch (Exception exception)
                {
                    operation.OnFailed(exception.Message);
                    return;
                }
                operation.Complete(null);
            });
        }

        private void Run(bool asynchronous, Action work)
        {
            if (asynchronous)
            {
                StartCoroutine(NextFrame(work));
            }
            else
            {
                work();
            }
        }

        private static IEnumerator NextFrame(Action work)
        {
            yield return null;
            work();
        }
    }

    public static class File
    {
        public static bool Exists(SystemPath path)
        {
            return System.IO.File.Exists(path.ToString());
        }
    }
}

namespace NeonPlay.Io.Path
{
    public sealed class SystemPath
    {
        private readonly string path;

        public SystemPath(string path)
        {
            this.path = path;
        }

        public static SystemPath PersistentDataPath
        {
            get { return new SystemPath(UnityEngine.Application.persistentDataPath); }
        }

        public SystemPath AppendRelativePath(string relativePath)
        {
            return new SystemPath(System.IO.Path.Combine(path, relativePath));
        }

        public string GetFilename()
        {
            return System.IO.Path.GetFileName(path);
        }

        public override string ToString()
        {
            return path;
        }
    }

    public sealed class RelativePath
    {
    }
}

namespace NeonPlay.Helper
{
    public static class FilenameHelper
    {
        public static string GetFileUrl(SystemPath path)
        {
            return new Uri(path.ToString()).AbsoluteUri;
        }
    }
}
