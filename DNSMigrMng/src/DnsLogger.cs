/*
 * Static facade that sends DNS migration log messages to the core Logger. Admin messages are
 * written twice, to the admin log and to the debug log. The string-id overloads translate or
 * format the text before logging. The exception overloads pass on only the exception's message.
 */
using System;
using ForeignMigratorCore.Logger;
using ForeignMigratorCore;

namespace DNSMigrMng
{
	public class DnsLogger
	{
		public static void Admin( string message )
		{
			Logger.Admin( message );
			Logger.Debug( message );
		}

		public static void Admin( string message, string detail )
		{
			Logger.Admin( message, detail );
			Logger.Debug( message, detail );
		}

		public static void AdminString(string messageId)
		{
			Admin( Translator.GetString( messageId ) );
		}

		public static void AdminString(string messageId, object[] o )
		{
			Admin( Translator.Format( messageId, o ) );
		}

		public static void Debug( string message )
		{
			Logger.Debug( message );
		}

		public static void Debug( string message, string detail )
		{
			Logger.Debug( message, detail );
		}

		public static void Error( string message )
		{
			Logger.Error( message );
		}

		/// <summary>
		/// Only e.Message is logged; the exception type and stack trace are not passed on.
		/// </summary>
		public static void Error( Exception e )
		{
			Logger.Error( e.Message );
		}

		public static void Error( string message, Exception e )
		{
			Logger.Error( message, e.Message );
		}

		public static void Error( string message, string detail )
		{
			Logger.Error( message, detail );
		}

		public static void Warning( string message )
		{
			Logger.Warning( message );
		}

		public static void Warning( string message, string detail )
		{
			Logger.Warning( message, detail );
		}

		public static void Info( string message )
		{
			Logger.Info( message );
		}

		public static void Info( string message, string detail )
		{
			Logger.Info( message, detail );
		}

		public static void RegisterError( Exception e )
		{
			Logger.RegisterError( e );
		}

		public static void IgnoreError( Exception e )
		{
			Logger.IgnoreError( e );
		}

		/// <summary>
		/// Delegates to Msc.HandleException, passing throwFurther and writeLog through unchanged.
		/// </summary>
		public static void HandleException(Exception e, bool throwFurther, bool writeLog)
		{
			Msc.HandleException( e, throwFurther, writeLog );
		}
	}
}
