#region Using

using System;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;
using Sage.UI.AppShell;
using Sage.Messaging;
using Sage.Diagnostics;
using Sage.Xml;
using Sage.ApplicationServices.UI;
using Sage.ApplicationServices.UI.Desktop;
using Sage.Conversion;

#endregion

namespace Sage.ApplicationServices.UI.Desktop
{
	public class CustomDescriptionParser : IMessageTargetWithReturn, IPostMessageReturn
	{
		#region Attributes and Properties

		private readonly IAppShell _appshell = null;
		/// <summary>
		/// Created lazily by EntMessageBoard and shared by GetCustomDescription and
		/// ResetDataConnection.
		/// </summary>
		private IMessageBoard _entMessageBoard = null;

		#endregion

		#region Constructor

		public CustomDescriptionParser(IAppShell appshell)
		{
			ArgumentValidator.ValidateNonNullReference(appshell, "appshell", "CustomDescriptionParser");

			_appshell = appshell;

			// Runs after _appshell is assigned, because registration and every later handler go
			// through the shell's local message board.
			RegisterForMessages();
		}

		#endregion

		#region Overrides

		#region Message Setup

		// Register this class as a target with the 
		// local message board.
		private void RegisterForMessages()
		{
			_appshell.LocalMessageBoard.TargetCache.AddRunningTarget(
				"GET_CUSTOM_TASKITEM_NAME", this);
			_appshell.LocalMessageBoard.TargetCache.AddRunningTarget(
				"DATA_FOLDER_CHANGED", this);
		}

		#endregion

		#region ReceiveMessage Handling

		/// <summary>
		/// Any other message id falls through and returns an empty success response.
		/// </summary>
		public string ReceiveMessage(string xmlTypeDescriptor, object argument)
		{
			SuccessResponse response = new SuccessResponse();

			IMessageTypeDescriptorReader mtd =
				new MessageTypeDescriptorReader(xmlTypeDescriptor);

			if (mtd.MessageId == "DATA_FOLDER_CHANGED")
			{
				// Refresh the catalog task names for the new data folder
				this.SendMessage(tsAppShellMessages.REFRESH_CATALOG_TASK_NAMES, null);
			}

			// GET_CUSTOM_TASKITEM_NAME 
			//   Answers with the custom name.
			else if (mtd.MessageId == "GET_CUSTOM_TASKITEM_NAME")
			{
				string attachedParamValue = CustomString(argument as string);
				// Escaping keeps the name valid inside the response XML.
				response.ReturnParams.Add(new ReturnParam("CustomName", XmlStringEscape.Escape(attachedParamValue), ""));
			}

			return response.Xml;
		}

		#endregion

		#region Custom Description Handling

		private string CustomString(string originalName)
		{
			string newName = originalName;

			// The lazy pattern matches a bracket pair with no whitespace inside, so "[3P]" in "New
			// [3P]" matches but "[a b]" does not.
			Regex rgxToken = new Regex(@"\[\S*?\]", RegexOptions.Compiled);

			MatchCollection matches = rgxToken.Matches(newName);

			foreach(Match match in matches)
			{
                string stringMatch = match.Value;

                // Replace swaps every copy of a token at once, so a repeated token is already gone
                // when its later match is visited, and this check skips a second remote lookup;
                // "[1] and [1]" needs only one request.
                if(newName.IndexOf(stringMatch) >= 0)
                {
                    newName = newName.Replace(stringMatch, ReplacmentValue(stringMatch));
                }
            }
			
			return newName;
		}

		#region Replacement Value

		private string ReplacmentValue(string token)
		{
			// Strips the brackets, so "[12s3P]" becomes "12s3P"; the token regex guarantees at
			// least two characters.
			string rvalue = token.Substring(1, token.Length - 2);
						
			// process numbers

			Regex rgxNumbers = new Regex(@"\d+", RegexOptions.Compiled);
			MatchCollection numbers = rgxNumbers.Matches(rvalue);

			// The first digit run is the field and the second, if any, is the section, which
			// defaults to 0: "[12s3P]" gives field 12 and section 3. With no digits, the inner
			// text itself is what the keywords transform.
			if(numbers.Count > 0 && numbers[0].Length > 0)
			{				
				int fieldNumber = Convert.ToInt32(numbers[0].Value);
				int sectionNumber = 0;

				if(numbers.Count > 1 && numbers[1].Length > 0)
				{
					sectionNumber = Convert.ToInt32(numbers[1].Value);
				}

				rvalue = this.GetCustomDescription(fieldNumber, sectionNumber);
			}

			// process any keywords

			Regex rgxKeywords = new Regex(@"[PAIF]", RegexOptions.Compiled);
			// Letters are matched on the whole token and applied in order, so "[3PA]" pluralizes
			// and then uppercases.
			MatchCollection keywords = rgxKeywords.Matches(token);
			
			foreach(Match match in keywords)
			{
				if(match.Success)
				{
					switch(match.Value)
					{
						case "P":
							rvalue = this.Pluralize(rvalue);
							break;

						case "A":
							rvalue = rvalue.ToUpper();
							break;

						case "I":
							rvalue = this.SetInitialCaps(rvalue);
							break;
						
						// Unlike I, this capitalizes only the first character of the whole value.
						case "F":
							StringBuilder sb = new StringBuilder(rvalue);
							if(sb.Length > 0)
							{
								sb[0] = char.ToUpper(sb[0]);
							}
							rvalue = sb.ToString();
							break;
					}
				}
			}

			return rvalue;
		}

		private string GetCustomDescription(int fieldNumber, int sectionNumber)
		{
			string customDesc = string.Empty;

			// Any failure, including an error response, is logged and yields an empty string, so
			// the token is replaced with nothing and the name lookup does not fail.
			try
			{
				// request a custom description through enterprise messaging.

				XmlAsNamedProperties xmlProperties = new XmlAsNamedProperties();

				xmlProperties.SetPropertyValue("Field", fieldNumber.ToString());
				xmlProperties.SetPropertyValue("Section", sectionNumber.ToString());
				xmlProperties.SetPropertyValue("Folder", GetDataFolder());

				string message = MTDXmlProps.MakeMessage(EnterpriseMessageIds.CUSTOM_DESC_TRANSLATE, xmlProperties);

				EnterpriseMessageResponse response = 
					new EnterpriseMessageResponse(this.EntMessageBoard.SendMessage(message, null));

				// Turns an error response into an exception for the catch below.
				response.ThrowExceptionIfErrorExists();

				customDesc = response.ReturnValue;
			}
			catch(Exception ex)
			{
				// no error pop. log error and return an empty string.
				string msg = string.Format(
					"An error has occured loading a custom description. Details: {0}",
					ex.Message);
				
				EventLogger.WriteMessage("CustomDescriptionParser", msg, MessageType.Error);
			}

			return customDesc;
		}

		private string Pluralize(string stringVal)
		{
			char c3rd, c2nd, c1st;
			// The '?' sentinel marks positions before the start of a short string, and rule 5
			// relies on it to leave empty input unchanged.
			c3rd = c2nd = c1st = '?';

			StringBuilder sb = new StringBuilder(stringVal);

			if(sb.Length > 0)
			{
				c1st = sb[sb.Length - 1];

				if(sb.Length > 1)
				{
					c2nd = sb[sb.Length - 2];

					if(sb.Length > 2)
					{
						c3rd = sb[sb.Length - 3];
					}
				}
			}

			// rule 1
			if(c1st == 's' && c2nd != 'e' && c2nd != 'c')
			{
				sb.Append("es");
			}

			// rule 2
			else if(c1st == 'x' || c1st == 'z' || ((c1st == 'h') && (c2nd == 'c' || c2nd == 's')))
			{
				sb.Append("es");
			}

			// rule 3
			else if(c1st == 'y' && c2nd != 'a' && c2nd != 'e' && c2nd != 'i' && c2nd != 'o' && c2nd != 'u' && c3rd != ' ')
			{
				sb[sb.Length -1] = 'i';
                sb.Append("es");
			}

			// rule 4
			else if((sb.Length > 2) && (sb.ToString().Substring(sb.Length - 3, 3).ToLower() == "man"))
			{
                sb[sb.Length - 2] = 'e';
			}

			// rule 5
			else if (c1st != '?' && c1st != 's')
			{
				sb.Append("s");
			}

			return sb.ToString();
		}

		/// <summary>
		/// Uppercases the first character and every character after a space or tab, so "red box"
		/// becomes "Red Box"; empty input is returned unchanged.
		/// </summary>
		private string SetInitialCaps(string stringVal)
		{
			string returnVal = stringVal;

			if(stringVal.Length > 0)
			{
				StringBuilder sb = new StringBuilder(stringVal);

				sb[0] = char.ToUpper(stringVal[0]);

				for(int i = 1; i < sb.Length; i++)
				{
					if((sb[i-1] == ' ') || (sb[i-1] == '\t'))
					{
						sb[i] = char.ToUpper(sb[i]);
					}
				}

				returnVal = sb.ToString();
			}

			return returnVal;
		}

		/// <summary>
		/// Reads the folder stored under a key built from the shell ID, cast to string.
		/// </summary>
		private string GetDataFolder()
		{
			return (string)_appshell.GlobalDataStore.GetData(this.DataFolderKey());
		}

		private string DataFolderKey()
		{
			return string.Format("{0}DataFolder", _appshell.ID);
		}

		#endregion

		#endregion		

		#region Enterprise Messaging

		private IMessageBoard EntMessageBoard
		{
			get
			{
				if (_entMessageBoard == null)
				{
					_entMessageBoard = new EnterpriseMessageBoard();
				}

				return _entMessageBoard;
			}
		}

		/// <summary>
		/// The refresh posts run whether or not the reset succeeded, because its errors are only
		/// logged.
		/// </summary>
		public void ResetDataConnection()
		{
			// Call enterprise messaging to reset the connection to the remote custom component.
			try
			{
				IMessageTypeDescriptor mtd = 
					new MessageTypeDescriptor(EnterpriseMessageIds.CUSTOM_DESC_RESET);
				
				// Send the message to the enterprise Message Board. 
				MessageResponseCollection rc = new MessageResponseCollection(
					this.EntMessageBoard.SendMessage(mtd.Xml, null));

				// check for exceptions.
				rc.ThrowExceptionIfErrorExists();
			}
			catch(Exception ex)
			{
				// no error pop. log error.
				string msg = string.Format(
					"An error has occured loading a custom description. Details: {0}",
					ex.Message);
				
				EventLogger.WriteMessage("CustomDescriptionParser", msg, MessageType.Error);
			}

			//Send message to refresh the task and task item names
			PostMessage(tsAppShellMessages.REFRESH_TASK_TEXT, null);
			PostMessage(tsAppShellMessages.REFRESH_XPTASKITEM_TEXT, null);
		}

		/// <summary>
		/// Sends synchronously on the local board; error responses are logged, not thrown.
		/// </summary>
		private void SendMessage(string messageID, object attachment)
		{
			IMessageTypeDescriptor mtd = 
				new MessageTypeDescriptor(messageID);

			string xmlResponse =
				_appshell.LocalMessageBoard.SendMessage(mtd.Xml, attachment);

			MessageResponseCollection collection = 
				new MessageResponseCollection(xmlResponse);

			if (collection.ErrorCount > 0)
			{
				foreach (ErrorResponse er in collection.Errors)
				{
					string msg = string.Format(
						"An error occured sending a message. Details: {0}", er.Message);

					EventLogger.WriteMessage("Desktop", msg, MessageType.Error);
				}
			}
		}

		/// <summary>
		/// Posts asynchronously with this instance as the return target, so the reply arrives
		/// through the MessageResponse setter.
		/// </summary>
		private void PostMessage(string messageID, object attachment)
		{
			IMessageTypeDescriptor mtd = 
				new MessageTypeDescriptor(messageID);

			_appshell.LocalMessageBoard.PostMessage(mtd.Xml, attachment, this);
		}

		#endregion

		#region IPostMessageReturn Members

		/// <summary>
		/// Set-only; the setter turns an error in a posted message's reply into a thrown exception.
		/// </summary>
		public string MessageResponse
		{
			set
			{
 			    MessageResponseCollection collection = new MessageResponseCollection(value);
			    collection.ThrowExceptionIfErrorExists();
			}
		}

		#endregion

		#endregion
	}
}
