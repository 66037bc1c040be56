/*
 * Defines the exceptions raised during imports. MessageHandlerException covers handler problems.
 * TransImportException is the base of a family whose subclasses wrap the caller's message in fixed
 * text naming the library involved, so the reported text shows where it failed.
 */
using System;

namespace Fennotor.Timereg.Data.Imports
{
	public class MessageHandlerException : ApplicationException
	{
		public MessageHandlerException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// Base for transaction-import failures, so catching it also catches the setup, save and
	/// year-end subclasses below.
	/// </summary>
	public class TransImportException : ApplicationException
	{
		public TransImportException(string message) : base(message)
		{
		}
	}

	// BTimReg3Lib
	public class BTimReg3SetupException : TransImportException
	{
		public BTimReg3SetupException(string message) : base(String.Format("En feil oppstod ved initialisering av BTimReg3Lib: {0}", message))
		{
		}
	}

	// BTimReg3Lib
	public class BTimReg3SaveException : TransImportException
	{
		/// <summary>
		/// Both the field name and the message go into the formatted text, the field name first.
		/// </summary>
		public BTimReg3SaveException(string fieldname, string message) : base(String.Format("BTimReg3Lib - Noe gikk galt ved lagring av felt '{0}': {1}", fieldname, message))
		{
		}
	}

	// BTimApprovalLib
	public class BTimApprovalSetupException : TransImportException
	{
		public BTimApprovalSetupException(string message) : base(String.Format("En feil oppstod ved initialisering av BTimApprovalLib: {0}", message))
		{
		}
	}

	// BTimApprovalLib
	public class BTimApprovalSaveException : TransImportException
	{
		public BTimApprovalSaveException(string message) : base(String.Format("BTimApprovalLib - Noe gikk galt ved opprettelse av godkjenning: {0}", message))
		{
		}
	}

	// BTimYearEnd
	public class BTimYearEndException : TransImportException
	{
		public BTimYearEndException(string message) : base(String.Format("BTimYearEndException: {0}", message))
		{
		}
	}
}
