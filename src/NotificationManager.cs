/*
 * A single instance that shows error message boxes for failed delete, new-folder, move and rename
 * actions. Each method returns at once and shows the box on a thread-pool task. The box text is a
 * resource format filled with the path's last component and the reason. Once the user closes the
 * box, the optional completion is invoked with true and the given context.
 */
using System.Windows.Forms;
using System.Threading.Tasks;
using Tinker.Kit;

namespace Tinker.AirMount
{
	public class NotificationManager
	{
		/// <remarks>
		/// This is the completion method to check deleting error.
		/// </remarks>
		/// <param name="yes">Whether user wants to delete the failure file.</param>
		/// <param name="context">Context.</param>
		public delegate void CompletionAction( bool yes, object context );

		private static readonly object instanceLock = new object();
		private static NotificationManager instance;
		public static NotificationManager Instance
		{
			get
			{
				if ( instance == null )
				{
					lock ( instanceLock )
					{
						if ( instance == null )
						{
							instance = new NotificationManager();
						}
					}
				}
				return instance;
			}
		}

		/// <summary>
		/// The constructor is private, so Instance is the only way to get one.
		/// </summary>
		private NotificationManager()
		{ }

		public void ShowDeleteError( string path, string reason, object context = null, CompletionAction completion = null )
		{
			// Running on a pool task keeps the caller from blocking on the modal box. The
			// completion therefore runs on that pool thread, not on the caller's thread.
			Task.Run( () =>
			{
				string title = Properties.Resources.DeleteErrorTitle;
				MessageBox.Show( string.Format( Properties.Resources.DeleteErrorMessage, path.LastPathComponent(), reason ), title, MessageBoxButtons.OK );

				// The box has only an OK button, so the completion always receives true.
				completion?.Invoke( true, context );
			} );
		}

		public void ShowNewFolderError( string path, string reason, object context = null, CompletionAction completion = null )
		{
			Task.Run( () =>
			{
				string title = Properties.Resources.NewFolderErrorTitle;
				MessageBox.Show( string.Format( Properties.Resources.NewFolderErrorMessage, path.LastPathComponent(), reason ), title, MessageBoxButtons.OK );

				completion?.Invoke( true, context );
			} );
		}

		public void ShowMoveError( string path, string reason, object context = null, CompletionAction completion = null )
		{
			Task.Run( () =>
			{
				string title = Properties.Resources.MoveErrorTitle;
				MessageBox.Show( string.Format( Properties.Resources.MoveErrorMessage, path.LastPathComponent(), reason ), title, MessageBoxButtons.OK );

				completion?.Invoke( true, context );
			} );
		}

		public void ShowRenameError( string path, string reason, object context = null, CompletionAction completion = null )
		{
			Task.Run( () =>
			{
				string title = Properties.Resources.RenameErrorTitle;
				MessageBox.Show( string.Format( Properties.Resources.RenameErrorMessage, path.LastPathComponent(), reason ), title, MessageBoxButtons.OK );

				completion?.Invoke( true, context );
			} );
		}
	}
}
