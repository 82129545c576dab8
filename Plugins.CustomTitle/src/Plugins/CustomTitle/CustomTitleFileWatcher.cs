/*
 * Raises a single Changed event whenever one specific file is created, changed, deleted or
 * renamed, or when its folder is renamed. The constructor splits the path into file name, folder
 * and the folder's parent. Start creates two watchers on the parent. One is filtered to the file
 * name and takes every event kind. The other is unfiltered and only handles renames, so that
 * folder renames are seen. Start, Stop and the change handler share a lock, and Start always calls
 * Stop first, so restarting never leaves old watchers attached.
 */
using Finkit.ManicTime.Shared.Logging;
using System;
using System.IO;
using System.Threading;

namespace Plugins.CustomTitle
{
  public class CustomTitleFileWatcher
  {
    private readonly object mSyncRoot = new();
    /// <summary>
    /// Starts as an empty delegate so that invoking it never meets null, even after every
    /// subscriber has been removed.
    /// </summary>
    private EventHandler mOnChanged = delegate { };
    private FileSystemWatcher mFileWatcher;
    private FileSystemWatcher mCreatedFileWatcher;
    private readonly string mFilePath;
    private readonly string mFilename;
    private readonly string mDirectory;
    private readonly string mParentDirectory;

    public event EventHandler Changed
    {
      // Lock-free add: if another thread swaps the delegate between the read and the
      // compare-exchange, the loop retries with the newer value so neither handler is lost.
      add
      {
        EventHandler eventHandler = this.mOnChanged;
        EventHandler comparand;
        do
        {
          comparand = eventHandler;
          eventHandler = Interlocked.CompareExchange<EventHandler>(ref this.mOnChanged, (EventHandler) Delegate.Combine(comparand, value), comparand);
        }
        while (eventHandler != comparand);
      }
      remove
      {
        EventHandler eventHandler = this.mOnChanged;
        EventHandler comparand;
        do
        {
          comparand = eventHandler;
          eventHandler = Interlocked.CompareExchange<EventHandler>(ref this.mOnChanged, (EventHandler) Delegate.Remove(comparand, value), comparand);
        }
        while (eventHandler != comparand);
      }
    }

    /// <summary>
    /// Example: "C:\a\b\title.txt" gives name "title.txt", folder "C:\a\b" and parent "C:\a". A
    /// file in a drive root leaves the parent null.
    /// </summary>
    public CustomTitleFileWatcher(string path)
    {
      this.mFilePath = path;
      this.mFilename = Path.GetFileName(path);
      this.mDirectory = Path.GetDirectoryName(path);
      this.mParentDirectory = Path.GetDirectoryName(this.mDirectory);
    }

    public void Start()
    {
      lock (this.mSyncRoot)
      {
        // The lock is reentrant, so Stop can take it again on this thread.
        this.Stop();
        try
        {
          // Watching the parent with subdirectories included also sees the file's own folder, and
          // the folder itself being renamed. A failure here, such as a missing or null parent, is
          // only logged and leaves the watcher stopped.
          this.mFileWatcher = new FileSystemWatcher(this.mParentDirectory, this.mFilename);
          this.mFileWatcher.Renamed += new RenamedEventHandler(this.OnRenamed);
          this.mFileWatcher.Changed += new FileSystemEventHandler(this.OnChanged);
          this.mFileWatcher.Created += new FileSystemEventHandler(this.OnChanged);
          this.mFileWatcher.Deleted += new FileSystemEventHandler(this.OnChanged);
          this.mFileWatcher.EnableRaisingEvents = true;
          this.mFileWatcher.IncludeSubdirectories = true;
          this.mCreatedFileWatcher = new FileSystemWatcher(this.mParentDirectory);
          this.mCreatedFileWatcher.Renamed += new RenamedEventHandler(this.OnRenamed);
          this.mCreatedFileWatcher.EnableRaisingEvents = true;
          this.mCreatedFileWatcher.IncludeSubdirectories = true;
        }
        catch (Exception ex)
        {
          ApplicationLog.WriteError(ex);
        }
      }
    }

    public void Stop()
    {
      lock (this.mSyncRoot)
      {
        if (this.mFileWatcher != null)
        {
          this.mFileWatcher.EnableRaisingEvents = false;
          // Fresh delegates still unsubscribe, because delegate equality compares target and
          // method.
          this.mFileWatcher.Deleted -= new FileSystemEventHandler(this.OnChanged);
          this.mFileWatcher.Changed -= new FileSystemEventHandler(this.OnChanged);
          this.mFileWatcher.Created -= new FileSystemEventHandler(this.OnChanged);
          this.mFileWatcher.Renamed -= new RenamedEventHandler(this.OnRenamed);
          this.mFileWatcher.Dispose();
          this.mFileWatcher = null;
        }
        if (this.mCreatedFileWatcher != null)
        {
          this.mCreatedFileWatcher.EnableRaisingEvents = false;
          this.mCreatedFileWatcher.Renamed -= new RenamedEventHandler(this.OnRenamed);
          this.mCreatedFileWatcher.Dispose();
          this.mCreatedFileWatcher = null;
        }
      }
    }

    private void OnChanged(object source, FileSystemEventArgs e)
    {
      lock (this.mSyncRoot)
      {
        // The filter also matches the same name in sibling folders, so only the exact path counts,
        // ignoring case. The null check drops events that arrive after Stop.
        if (this.mFileWatcher == null || string.Compare(e.FullPath, this.mFilePath, StringComparison.InvariantCultureIgnoreCase) != 0)
          return;
        this.OnChanged();
      }
    }

    private void OnRenamed(object source, RenamedEventArgs e)
    {
      // The watched folder was renamed away, yet the file exists under the new folder name.
      if (string.Compare(e.OldFullPath, this.mDirectory, StringComparison.InvariantCultureIgnoreCase) == 0 && System.IO.File.Exists(Path.Combine(e.FullPath, this.mFilename)))
      {
        this.OnChanged();
      }
      else
      {
        // Fires when a folder is renamed to the watched folder's name and the file exists inside
        // it, when the watched file itself is renamed away, or when another file is renamed onto it.
        if ((string.Compare(e.FullPath, this.mDirectory, StringComparison.InvariantCultureIgnoreCase) != 0 || !System.IO.File.Exists(Path.Combine(e.FullPath, this.mFilename))) && string.Compare(e.OldFullPath, this.mFilePath, StringComparison.InvariantCultureIgnoreCase) != 0 && string.Compare(e.FullPath, this.mFilePath, StringComparison.InvariantCultureIgnoreCase) != 0)
          return;
        this.OnChanged();
      }
    }

    private void OnChanged()
    {
      this.mOnChanged(this, EventArgs.Empty);
    }
  }
}
