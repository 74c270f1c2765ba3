/*
 * Stores three registration strings for the MasterFrame host in a text file, sharedinfo.txt, that
 * several processes share; each value sits on the line whose zero-based number is its
 * ESharedProperties value. The two connection-string slots hold the path of a second file,
 * daltempinfo.txt, and the real value sits on the same-numbered line of that file. Property
 * getters and setters go through _SharedPropertyGet and _SharedPropertySet, which hold one named
 * system mutex for each read-modify-write of the shared file. While holding it they take a second
 * named mutex for the temp file, always in that order. A third named mutex, taken by Lock and
 * Unlock, lets callers group longer sequences of calls and is not used by the property code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Intel.DAL.MasterFrame.Utils
{
	/// <summary>
	/// Each instance keeps its own mutex handles and lock count, while the named mutexes themselves
	/// are shared by every instance and process that uses the same names.
	/// </summary>
	public class SharedInfo : IDisposable
	{
		protected Mutex _mutex;
		protected Mutex _sharedPropertyMutex;
		protected Mutex _tempInfoMutex;
		/// <summary>
		/// Fixed once the constructor has run.
		/// </summary>
		protected string _shareInfoPath;
		/// <summary>
		/// Replaced on every connection-string read by the path found in the shared file, so later
		/// temp-file reads, writes and Remove use that path.
		/// </summary>
		protected string _tempInfoPath;
		/// <summary>
		/// Successful Lock calls minus successful Unlock calls on this instance. The mutex is
		/// reentrant for its owning thread, so this counts nesting depth, not threads.
		/// </summary>
		protected int _sharedInfoLockCounter;

		#region Protected virtual members
		/// <summary>
		/// Overridable so a subclass can use its own mutex names and folders.
		/// </summary>
		protected virtual string MasterFrameSharedInfoLockName
		{
			get { return "MasterFrameSharedInfoLock"; }
		}

		protected virtual string MasterFrameTempInfoLockName
		{
			get { return "MasterFrameTempInfoLock"; }
		}

		protected virtual string MasterFrameSharedPropertyLockName
		{
			get { return "MasterFrameSharedPropertyLock"; }
		}

		/// <summary>
		/// This and TempInfoFolder are read from the base constructor, before a derived constructor
		/// body has run, so overrides must not depend on derived fields.
		/// </summary>
		protected virtual string SharedInfoFolder
		{
			get { return DALPathUtils.GetSharedInfoFolderPath(); }
		}

		protected virtual string TempInfoFolder
		{
			get { return DALPathUtils.GetPublicFolderPath(); }
		}
		#endregion

		#region Constructors
		/// <summary>
		/// Only builds the two paths. No file or mutex is touched until the first property access
		/// or Lock.
		/// </summary>
		public SharedInfo()
		{
			_shareInfoPath = this.SharedInfoFolder;
			_shareInfoPath = Path.Combine(_shareInfoPath, "sharedinfo.txt");

			_tempInfoPath = this.TempInfoFolder;
			_tempInfoPath = Path.Combine(_tempInfoPath, "daltempinfo.txt");
		}

		/// <summary>
		/// Passing true waits without timeout for the caller lock before returning, and the caller
		/// must then Unlock or Dispose.
		/// </summary>
		public SharedInfo(bool lockSharedInfo)
			: this()
		{
			if (lockSharedInfo)
				this.Lock();
		}
		#endregion

		#region Shared lock
		public bool Lock()
		{
			bool returnValue = false;
			try
			{
				// Created lazily with initiallyOwned false, so ownership comes only from WaitOne.
				if (_mutex == null)
					_mutex = new Mutex(false, MasterFrameSharedInfoLockName);
				// With no timeout, WaitOne returns only after acquiring. The same thread may
				// acquire again, and each acquisition needs its own release.
				returnValue = _mutex.WaitOne();
				_sharedInfoLockCounter++;
			}
			catch (AbandonedMutexException exc)
			{
				// An abandoned mutex is still granted to this thread, so it is released here
				// before reporting, and the counter is not incremented.
				_mutex.ReleaseMutex();
				throw new ApplicationException("Trying to get a lock on this SharedInfo object", exc);
			}
			
			return returnValue;
		}

		public bool Lock(int millisecondsTimeout)
		{
			bool returnValue = false;
			try
			{
				if (_mutex == null)
					_mutex = new Mutex(false, MasterFrameSharedInfoLockName);
				
				returnValue = _mutex.WaitOne(millisecondsTimeout);
				// On timeout this returns false and leaves the counter unchanged.
				if (returnValue)
					_sharedInfoLockCounter++;
			}
			catch (AbandonedMutexException exc)
			{
				_mutex.ReleaseMutex();
				throw new ApplicationException("Trying to get a lock on this SharedInfo object", exc);
			}

			return returnValue;
		}

		public void Unlock()
		{
			if (_mutex != null)
			{
				try
				{
					// ReleaseMutex throws ApplicationException when this thread does not own the
					// mutex, which is wrapped below. The counter drops only after a successful
					// release.
					_mutex.ReleaseMutex();
					_sharedInfoLockCounter--;
				}
				catch (ApplicationException exc)
				{
					throw new ApplicationException("Need to acquire SharedInfo.Lock prior calling SharedInfo.Unlock", exc);
				}
			}
			else
			{
				throw new ApplicationException("Need to acquire SharedInfo.Lock prior calling SharedInfo.Unlock");
			}
		}
		#endregion

		#region Remove / Clean
		/// <summary>
		/// Returns true at once when the shared file is absent, without touching the temp file.
		/// Otherwise it clears attributes such as read-only, deletes both files and reports whether
		/// the shared file is gone. Any exception is swallowed and leaves the result computed so
		/// far.
		/// </summary>
		public bool Remove()
		{
			bool removed = !File.Exists(_shareInfoPath);
			if (!removed)
			{
				try
				{
					File.SetAttributes(_shareInfoPath, FileAttributes.Normal);
					File.Delete(_shareInfoPath);

					removed = !File.Exists(_shareInfoPath);

					if (_tempInfoPath != null && File.Exists(_tempInfoPath))
					{
						File.SetAttributes(_tempInfoPath, FileAttributes.Normal);
						File.Delete(_tempInfoPath);
					}
				}
				catch { }
			}

			return removed;
		}

		/// <summary>
		/// Each assignment runs the full setter. The executable line becomes empty, so the
		/// MasterFrameExecutable getter then throws "not registered". Each connection-string slot
		/// keeps the temp-file path while its temp-file line becomes empty.
		/// </summary>
		public void Clean()
		{
			this.MasterFrameExecutable = string.Empty;
			this.MasterFrameClientConnectionString = string.Empty;
			this.MasterFrameRemoteClientConnectionStringLine = string.Empty;
		}
		#endregion

		#region Properties
		public bool IsLocked
		{
			// Reflects only this instance's Lock nesting, not other instances or processes holding
			// the same mutex.
			get { return this._sharedInfoLockCounter != 0; }
		}

		/// <summary>
		/// Values are zero-based line indexes, used for the shared file and, for the two connection
		/// strings, also for the temp file.
		/// </summary>
		enum ESharedProperties
		{
			MasterFrameExecutableLine = 0,
			MasterFrameClientConnectionStringLine = 1,
			MasterFrameRemoteClientConnectionStringLine = 2
		}

		public string MasterFrameExecutable
		{
			get
			{
				try
				{
					// Reading pads the list to three lines, so this slot is never null here. An
					// empty line means unregistered and falls through to the throw below, and a
					// missing file surfaces as an IOException.
					string returnValue = _SharedPropertyGet(ESharedProperties.MasterFrameExecutableLine);
					if (string.Empty != returnValue)
						return returnValue;
				}
				catch (UnauthorizedAccessException exc)
				{
					throw new RegistrationException(
						string.Format("Access was denied when reading '{0}'. Try deleting this file with administrator privileges and registering again.", _shareInfoPath), exc);
				}
				catch (IOException exc)
				{
					throw new RegistrationException(
						string.Format("There was a problem reading '{0}'. Try deleting this file with administrator privileges and registering again.", _shareInfoPath), exc);
				}
				catch (Exception exc)
				{
					throw new RegistrationException("Encountered an unknown error while locating the MasterFrame Host Executable.", exc);
				}

				throw new RegistrationException("The MasterFrame Host Executable was not registered.");
			}
			set
			{
				_SharedPropertySet(value, ESharedProperties.MasterFrameExecutableLine);
			}
		}

		/// <summary>
		/// Unlike MasterFrameExecutable, this passes exceptions through unwrapped and returns null
		/// when the temp file has too few lines.
		/// </summary>
		public string MasterFrameClientConnectionString
		{
			get
			{
				return _SharedPropertyGet(ESharedProperties.MasterFrameClientConnectionStringLine);
			}
			set
			{
				_SharedPropertySet(value, ESharedProperties.MasterFrameClientConnectionStringLine);
			}
		}
			 
		public string MasterFrameRemoteClientConnectionStringLine
		{
			get
			{
				return _SharedPropertyGet(ESharedProperties.MasterFrameRemoteClientConnectionStringLine);
			}
			set
			{
				_SharedPropertySet(value, ESharedProperties.MasterFrameRemoteClientConnectionStringLine);
			}
		}
		#endregion

		#region Implementation

		/// <summary>
		/// Runs the read-modify-write of one line while holding the shared-property mutex, creating
		/// an empty file first when none exists.
		/// </summary>
		void _SharedPropertySet(string value, ESharedProperties property)
		{
			if (_sharedPropertyMutex == null)
				_sharedPropertyMutex = new Mutex(false, MasterFrameSharedPropertyLockName);

			try
			{
				_sharedPropertyMutex.WaitOne();
			}
			catch (AbandonedMutexException exc)
			{
				// Ownership is granted even when the mutex was abandoned, so it must be released
				// before throwing.
				_sharedPropertyMutex.ReleaseMutex();
				throw new ApplicationException(string.Format("Trying to get a lock so as to write '{0}' at slot '{1}' to file '{2}'", 
					value, property, _shareInfoPath), exc);
			}
			try
			{
				bool mustWriteFile = false;
				List<string> lines = new List<string>(4);

				if (!File.Exists(_shareInfoPath))
					_CreateNewSharedInfoFile();

				try
				{
					_ReadPropertiesFromSharedInfoFile(lines);
					if (property == ESharedProperties.MasterFrameClientConnectionStringLine 
						|| property == ESharedProperties.MasterFrameRemoteClientConnectionStringLine)
					{
						_TempInfoSetProperty(value, property);
						// The shared file records only where the value lives, and _tempInfoPath
						// may already hold a path read back from that file.
						value = _tempInfoPath;
					}

					// True only when the line actually changed, so storing an unchanged value
					// skips the write.
					mustWriteFile = _SetPropertyValue(lines, value, property);
				}
				catch
				{
					// Any failure while reading or setting is treated as a damaged file:
					// File.Create truncates it to empty and the write is forced.
					_CreateNewSharedInfoFile();
					mustWriteFile = true;
					_ReadPropertiesFromSharedInfoFile(lines);

					if (property == ESharedProperties.MasterFrameClientConnectionStringLine 
						|| property == ESharedProperties.MasterFrameRemoteClientConnectionStringLine)
					{
						_TempInfoSetProperty(value, property);
						value = _tempInfoPath;
					}
					_SetPropertyValue(lines, value, property);
				}
				
				try
				{
					if (mustWriteFile)
						_WriteToSharedInfoFile(lines);
				}
				catch
				{
					// A failed write is retried once after truncating. A second failure
					// propagates, and the finally block still releases the mutex.
					_CreateNewSharedInfoFile();
					_WriteToSharedInfoFile(lines);
				}
			}
			finally
			{
				_sharedPropertyMutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// StreamWriter on a path overwrites the whole file, so lines must carry every slot, not
		/// just the changed one.
		/// </summary>
		private void _WriteToSharedInfoFile(List<string> lines)
		{
			using (StreamWriter writer = new StreamWriter(_shareInfoPath))
			{
				foreach (string line in lines)
				{
					writer.WriteLine(line);
				}
			}
		}

		/// <summary>
		/// Appends every line, then pads the list so slots 1 and 2 exist and fills empty ones with
		/// the current _tempInfoPath. Slot 0 stays as read. A one-line file holding host.exe
		/// becomes host.exe, temp path, temp path.
		/// </summary>
		private void _ReadPropertiesFromSharedInfoFile(List<string> lines)
		{
			using (StreamReader reader = new StreamReader(_shareInfoPath))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					lines.Add(line);
				}

				foreach (ESharedProperties property in new ESharedProperties [] { ESharedProperties.MasterFrameClientConnectionStringLine, ESharedProperties.MasterFrameRemoteClientConnectionStringLine })
				{
					int ptyIdx = (int)property;
					if (lines.Count <= ptyIdx)
						while (lines.Count <= ptyIdx)
							lines.Add(string.Empty);

					if (string.IsNullOrEmpty(lines[ptyIdx]))
						lines[ptyIdx] = _tempInfoPath;
				}

			}
		}

		/// <summary>
		/// Pads with empty lines up to the slot, then replaces the slot. With three lines and
		/// property 0 already equal to value, nothing changes and the result is false.
		/// </summary>
		private bool _SetPropertyValue(List<string> lines, string value, ESharedProperties property)
		{
			bool mustWriteFile = false;

			using (StreamReader reader = new StreamReader(_shareInfoPath))
			{
				while (lines.Count <= (int)property)
					lines.Add(string.Empty);

				if (lines[(int)property] != value)
				{
					lines[(int)property] = value;
					mustWriteFile = true;
				}
			}
			return mustWriteFile;
		}

		/// <summary>
		/// File.Create makes the file or truncates an existing one to zero length. The handle is
		/// closed at once so the following reader or writer can open it.
		/// </summary>
		private void _CreateNewSharedInfoFile()
		{
			string theDirName = Path.GetDirectoryName(_shareInfoPath);
			if(!Directory.Exists(theDirName))
				Directory.CreateDirectory(theDirName);

			FileStream newFile = File.Create(_shareInfoPath, 8, FileOptions.None);
			newFile.Close();
		}

		/// <summary>
		/// Reading always pads to three lines, so the slot exists for every enum value, and a null
		/// result can come only from the temp file.
		/// </summary>
		private string _SharedPropertyGet(ESharedProperties property)
		{
			string returnValue = null;

			if (_sharedPropertyMutex == null)
				_sharedPropertyMutex = new Mutex(false, MasterFrameSharedPropertyLockName);

			try
			{
				_sharedPropertyMutex.WaitOne();
			}
			catch (AbandonedMutexException exc)
			{
				_sharedPropertyMutex.ReleaseMutex();
				throw new ApplicationException(
					string.Format("Trying to get a lock so as to read from slot '{0}' in file '{1}'", property, 
					_shareInfoPath), exc);
			}

			try
			{
				List<string> lines = new List<string>(4);

				_ReadPropertiesFromSharedInfoFile(lines);

				if(lines.Count > (int)property)
				{
					returnValue = lines[(int)property];

					if (property == ESharedProperties.MasterFrameClientConnectionStringLine 
						|| property == ESharedProperties.MasterFrameRemoteClientConnectionStringLine)
					{
						// Points this instance at the temp file named in the shared file. An empty
						// slot was just filled with the current path, so in that case the path
						// stays the same.
						_tempInfoPath = returnValue;
						returnValue = _TempInfoGetProperty(property);
					}
				}
			}
			finally
			{
				_sharedPropertyMutex.ReleaseMutex();
			}

			return returnValue;
		}

		private void _CreateNewTempInfoFile()
		{
			string theDirName = Path.GetDirectoryName(_tempInfoPath);
			if(!Directory.Exists(theDirName))
				Directory.CreateDirectory(theDirName);

			FileStream newFile = File.Create(_tempInfoPath, 8, FileOptions.None);
			newFile.Close();
		}

		private void _WriteToTempInfoFile(List<string> lines)
		{
			using (StreamWriter writer = new StreamWriter(_tempInfoPath))
			{
				foreach (string line in lines)
				{
					writer.WriteLine(line);
				}
			}
		}

		private void _ReadPropertiesFromTempInfoFile(List<string> lines)
		{
			using (StreamReader reader = new StreamReader(_tempInfoPath))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					lines.Add(line);
				}
			}
		}

		private bool _SetTempPropertyValue(List<string> lines, string value, ESharedProperties property)
		{
			bool mustWriteFile = false;

			using (StreamReader reader = new StreamReader(_tempInfoPath))
			{
				while (lines.Count <= (int)property)
					lines.Add(string.Empty);

				if (lines[(int)property] != value)
				{
					lines[(int)property] = value;
					mustWriteFile = true;
				}
			}
			return mustWriteFile;
		}

		/// <summary>
		/// Returns null when the temp file has fewer lines than the slot. A missing temp file
		/// throws from the reader.
		/// </summary>
		private string _TempInfoGetProperty(ESharedProperties property)
		{
			string returnValue = null;

			if (_tempInfoMutex == null)
				_tempInfoMutex = new Mutex(false, MasterFrameTempInfoLockName);

			try
			{
				_tempInfoMutex.WaitOne();
			}
			catch (AbandonedMutexException exc)
			{
				_tempInfoMutex.ReleaseMutex();
				throw new ApplicationException(
					string.Format("Trying to get a lock so as to read slot '{0}' from file '{1}'", property, _tempInfoPath), exc);
			}

			try
			{
				List<string> lines = new List<string>(4);

				_ReadPropertiesFromTempInfoFile(lines);

				if (lines.Count > (int)property)
				{
					returnValue = lines[(int)property];
				}
			}
			finally
			{
				_tempInfoMutex.ReleaseMutex();
			}

			return returnValue;
		}

		/// <summary>
		/// Same read-modify-write on the temp file under its own mutex, which callers take while
		/// holding the shared-property mutex. An UnauthorizedAccessException is only written to the
		/// console, so the shared file still records the temp path even though the value was not
		/// stored.
		/// </summary>
		private void _TempInfoSetProperty(string value, ESharedProperties property)
		{

			if (_tempInfoMutex == null)
				_tempInfoMutex = new Mutex(false, MasterFrameTempInfoLockName);

			try
			{
				_tempInfoMutex.WaitOne();
			}
			catch (AbandonedMutexException exc)
			{
				_tempInfoMutex.ReleaseMutex();
				throw new ApplicationException(string.Format("Trying to get a lock so as to write '{0}' to slot '{1}' in file '{2}'", 
					value, property, _tempInfoPath), exc);
			}

			try
			{
				try
				{
					bool mustWriteFile = false;
					List<string> lines = new List<string>(4);

					if (!File.Exists(_tempInfoPath))
						_CreateNewTempInfoFile();

					try
					{
						_ReadPropertiesFromTempInfoFile(lines);
						mustWriteFile = _SetTempPropertyValue(lines, value, property);
					}
					catch
					{
						_CreateNewTempInfoFile();
						mustWriteFile = true;
						_ReadPropertiesFromTempInfoFile(lines);
						_SetTempPropertyValue(lines, value, property);
					}

					try
					{
						if (mustWriteFile)
							_WriteToTempInfoFile(lines);
					}
					catch
					{
						_CreateNewTempInfoFile();
						_WriteToTempInfoFile(lines);
					}
				}
				catch (UnauthorizedAccessException)
				{
					Console.WriteLine(string.Format("Cannot update registration of MasterFrame: Access denied for writing to '{0}'", Path.GetDirectoryName(_tempInfoPath)));
				}
			}
			finally
			{
				_tempInfoMutex.ReleaseMutex();
			}
		}
		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// With disposing false, as from the finalizer, no handle is touched and the instance is
		/// only marked disposed.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				// Free managed resources only. Let the parent do common memory clean-up.
				if (disposing)
				{
					if (null != _mutex)
					{
						try
						{
							// Releases only one level of ownership and ignores failure. Nested
							// Locks that were not Unlocked stay held by this thread. The other two
							// mutexes are always released in finally blocks, so they are only
							// closed here.
							_mutex.ReleaseMutex();
						}
						catch (Exception) { }

						_mutex.Close();
						_mutex = null;
					}
					if (null != _sharedPropertyMutex)
						_sharedPropertyMutex.Close();
					if (null != _tempInfoMutex)
						_tempInfoMutex.Close();
					_sharedPropertyMutex = null;
					_tempInfoMutex = null;
				}
			}
			this.disposed = true;
		}

		/// <summary>
		/// Runs only when Dispose was not called, and releases no mutex because it passes false.
		/// </summary>
		~SharedInfo()
		{
			Dispose(false);
		}
		#endregion
		/// <summary>
		/// Set by every Dispose(bool) call, the finalizer's included, so later calls close nothing.
		/// </summary>
		private bool disposed = false;
	}
}
