/*
 * Declares restore-side contracts. They cover progress reporting for mail content and callbacks
 * when an object's field or status changes within a RestoreEnv. They also cover path criteria that
 * test a path and expose several textual forms.
 */
using System.Data.SqlClient;
using System.Security.AccessControl;

namespace psabackup {
	public enum IPAddressType { Unknown, Shared, Exclusive };

	public interface IMailContentProgress {
		void Start();
		ITask AddTask( string message );
		void AddLog( string message );
		void Done();
		void Cancel();
	}

	public interface IOnChangeField {
		void onChangeField( RestoreEnv env, ObjectDesc changedDesc, string fieldName, string newValue );
	}

	public interface IOnChangeStatus {
		void onChangeStatus( RestoreEnv env, ObjectDesc desc );
	}

	public interface IPathCriteria {

		/// <summary>
		/// Returns whether the given path satisfies this criterion.
		/// </summary>
		bool IsMatch( string path );
				
		string Description { get; }

		string StringRepresentation { get; }

		string XmlRepresentetion { get; }
	}

}
