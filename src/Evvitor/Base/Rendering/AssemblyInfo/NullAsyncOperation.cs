/*
 * Carries nothing but a display name, which ToString returns; it is marked serializable and
 * implements IAsyncOperation and IAsyncResult, so it can be passed wherever those interfaces are
 * expected.
 */
using System;
using System.Threading;
using Evvitor.Base.Framework;

namespace Evvitor.Base.Rendering.AssemblyInfo
{
	/// <summary>
	/// Container for the result of an asynchronous operation
	/// </summary>
	/// <remarks>No special implementation to reduce the overhead of an operation.</remarks>
	[Serializable]
	public class NullAsyncOperation : IAsyncOperation, IAsyncResult
	{
		/// <summary>
		/// This default survives only through the private constructor; the public one always
		/// overwrites it, even with null.
		/// </summary>
		private string _name = "NullAsyncOperation";

		public NullAsyncOperation(string name)
		{
			_name = name;
		}
		private NullAsyncOperation() { }

		#region IAsyncResult Member

		public object AsyncState
		{
			get { throw new NotImplementedException(); }
		}

		public System.Threading.WaitHandle AsyncWaitHandle
		{
			get { throw new NotImplementedException(); }
		}

		public bool CompletedSynchronously
		{
			get { throw new NotImplementedException(); }
		}

		public bool IsCompleted
		{
			get { throw new NotImplementedException(); }
		}

		#endregion

		#region IAsyncOperation Member

		public void Abort()
		{
			throw new NotImplementedException();
		}

		#endregion

		/// <summary>
		/// Returns the name as given to the constructor, so it can be null.
		/// </summary>
		public override string ToString()
		{
			return _name;
		}
	}
}
