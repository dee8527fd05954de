// A stand-in of the Windows share host, for building and running off Windows. The Share sheet
// that starts this process on Windows can't run here: the command-line arguments stand for the
// shared items, and what the sheet would show the user goes to standard error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.DataTransfer.ShareTarget;
using Windows.Storage;

namespace Windows.ApplicationModel
{
    internal static class AppInstance
    {
        internal static object? GetActivatedEventArgs()
        {
            // The first argument is the program itself; with nothing shared it isn't a share activation.
            var paths = Environment.GetCommandLineArgs().Skip(1).ToArray();
            if (paths.Length == 0)
            {
                return null;
            }
            return new ShareTargetActivatedEventArgs(new ShareOperation(new DataPackageView(paths)));
        }
    }
}

namespace Windows.ApplicationModel.Activation
{
    internal sealed class ShareTargetActivatedEventArgs
    {
        internal ShareTargetActivatedEventArgs(ShareOperation operation)
        {
            ShareOperation = operation;
        }

        internal ShareOperation ShareOperation { get; }
    }
}

namespace Windows.ApplicationModel.DataTransfer
{
    internal sealed class DataPackageView
    {
        private readonly string[] _paths;

        internal DataPackageView(string[] paths)
        {
            _paths = paths;
        }

        internal Task<IReadOnlyList<IStorageItem>> GetStorageItemsAsync()
        {
            IReadOnlyList<IStorageItem> items = _paths
                .Select(p => Directory.Exists(p) ? (IStorageItem)new StorageFolder() : new StorageFile(p))
                .ToList();
            return Task.FromResult(items);
        }
    }
}

namespace Windows.ApplicationModel.DataTransfer.ShareTarget
{
    internal sealed class ShareOperation
    {
        internal ShareOperation(DataPackageView data)
        {
            Data = data;
        }

        internal DataPackageView Data { get; }

        internal void ReportStarted()
        {
        }

        internal void ReportCompleted()
        {
        }

        internal void ReportError(string message)
        {
            Console.Error.WriteLine(message);
        }
    }
}

namespace Windows.Storage
{
    internal interface IStorageItem
    {
    }

    internal sealed class StorageFolder : IStorageItem
    {
    }

    internal sealed class StorageFile : IStorageItem
    {
        internal StorageFile(string path)
        {
            Name = System.IO.Path.GetFileName(path);
            Path = System.IO.Path.GetFullPath(path);
        }

        internal string Name { get; }

        internal string Path { get; }
    }
}
