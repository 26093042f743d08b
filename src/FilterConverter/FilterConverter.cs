/*
 * Shows a small fixed-size dialog whose button converts settings saved with binary serialization
 * into indented XML files in the folder above the startup directory. yesButton_Click first runs
 * DoConvert, which walks the numbered folders Account0, Account1, and so on under ACCOUNT, loads
 * each folder's filter.bin through GetMailFilterManager, and writes filter.xml beside it.
 * DoConvert4ExtHeader then turns ExtHeader.bin into ExtHeader.xml. Both loaders attach
 * KnownTypeBinder, so deserialization resolves only the type names it lists. The isProcess field
 * is true while a conversion runs, and closing the form reads it.
 */
using System;
using System.IO;
using System.Resources;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using System.Text;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace FilterConverter
{
	/// <summary>
	/// MainForm の概要の説明です。
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Used as the window title and as the caption of every message box.
		/// </summary>
		private static readonly string APPLICATION_NAME = "FilterConverter";

		/// <summary>
		/// Folder under the parent of the startup directory that holds the per-account AccountN
		/// subfolders.
		/// </summary>
		private const string ACCOUNT_PATH = "ACCOUNT";

		private System.Windows.Forms.Button yesButton;
		private System.Windows.Forms.Label label1;
		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;


		/// <summary>
		/// True only between the start and end of yesButton_Click; MainForm_Closing reads it.
		/// </summary>
		private bool isProcess = false;

		public MainForm()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();

			this.Text = APPLICATION_NAME;
		}

		/// <summary>
		/// 使用されているリソースに対してクリーンアップを実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if (disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード 

		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を 
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.yesButton = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// yesButton
			// 
			this.yesButton.Location = new System.Drawing.Point(72, 40);
			this.yesButton.Name = "yesButton";
			this.yesButton.Size = new System.Drawing.Size(96, 24);
			this.yesButton.TabIndex = 0;
			this.yesButton.Text = "確認";
			this.yesButton.Click += new System.EventHandler(this.yesButton_Click);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(232, 24);
			this.label1.TabIndex = 1;
			this.label1.Text = "Mail Check It! Ver1.5向けフィルタに変換します";
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(248, 69);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.yesButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Closing += new System.ComponentModel.CancelEventHandler(this.MainForm_Closing);
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new MainForm());
		}

		#region Event Handler

		private void noButton_Click(object sender, System.EventArgs e)
		{
			Dispose();
		}

		private void yesButton_Click(object sender, System.EventArgs e)
		{
			// The flag and the disabled button are restored after the try/catch, whether the
			// conversion succeeded or failed.
			isProcess = true;
			yesButton.Enabled = false;

			try
			{
				// Filter files for all accounts are written before the extended headers. If
				// DoConvert throws, DoConvert4ExtHeader does not run, and accounts converted
				// before the failure keep their new filter.xml.
				DoConvert();
				DoConvert4ExtHeader();
				MessageBox.Show(this, "フィルタ変換は正常に終了しました", APPLICATION_NAME, MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			catch(Exception ex)
			{
				MessageBox.Show(this, "フィルタ変換に失敗しました", APPLICATION_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
				// The exception detail goes only to the console; the user sees only the generic
				// failure box.
				Console.WriteLine(ex);
			}
			yesButton.Enabled = true;
			isProcess = false;
		}

		private void MainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// The form is disposed only when no conversion is running; the close itself is not
			// cancelled in either case.
			if( !isProcess )
			{
				this.Dispose();
			}
		}
		#endregion

		#region Method

		/// <summary>
		/// フィルタ情報の変換を行います
		/// </summary>
		private void DoConvert()
		{
			try
			{
				// The loop has no upper bound and stops at the first missing AccountN folder, so a
				// gap ends the scan. With Account0, Account1 and Account3, only 0 and 1 are
				// converted. If Account0 is missing, nothing is written and no error is raised.
				for( int i = 0; ; i++ )
				{
					DirectoryInfo accountDir = new DirectoryInfo(
						System.Windows.Forms.Application.StartupPath + Path.DirectorySeparatorChar +
						".." + Path.DirectorySeparatorChar +
						ACCOUNT_PATH + Path.DirectorySeparatorChar +
						"Account" +
						i );
					if( !accountDir.Exists )
					{
						break;
					}

					// Throws when filter.bin is absent or unreadable, which aborts the whole run
					// even though the folder exists.
					com.ZensaRo.MailCheckIt.MailFilterManager filter = GetMailFilterManager( i );

					XmlTextWriter textWriter = null;
					try
					{
						// FileMode.Create truncates any existing filter.xml, and FileShare.None
						// blocks other openers while it is written.
						FileStream fileStream = new FileStream(
							accountDir.FullName + Path.DirectorySeparatorChar + "filter.xml",
							FileMode.Create,
							FileAccess.Write,
							FileShare.None );

						// Encoding.Default is the system's ANSI code page, and that encoding is
						// named in the XML declaration.
						textWriter = new XmlTextWriter(	fileStream, System.Text.Encoding.Default );
						textWriter.Formatting = Formatting.Indented;

						textWriter.WriteStartDocument(false);

						// The Filters root holds three sections in fixed order, each with one
						// Filter element per list entry in list order; an empty list yields an
						// empty section element.
						textWriter.WriteStartElement("Filters");

						textWriter.WriteStartElement("NotifyFilter");
						for( int j=0; j< filter.NotifyFilterList.Count; j++ )
						{
							// The cast throws if a list holds anything but MailFilter; the catch
							// below replaces that with its own message.
							com.ZensaRo.MailCheckIt.MailFilter mailFilter = (com.ZensaRo.MailCheckIt.MailFilter)filter.NotifyFilterList[j];
							textWriter.WriteStartElement("Filter");

							// Booleans are written as "True" or "False" by bool.ToString.
							// IsCountOut4Name is stored under the element name NotContainHeader.
							textWriter.WriteAttributeString("Use", mailFilter.IsUse.ToString());
							textWriter.WriteElementString("HeaderName",mailFilter.HeaderName);
							textWriter.WriteElementString("HeaderValue",mailFilter.HeaderValue);
							// XmlConvert formats the int culture-invariantly, e.g. 2 becomes "2".
							textWriter.WriteElementString("Condition",XmlConvert.ToString(mailFilter.Condition));
							textWriter.WriteElementString("NotContainHeader",mailFilter.IsCountOut4Name.ToString());
							textWriter.WriteElementString("Equation",mailFilter.IsEquation.ToString());
							// Regex is always written as false because MailFilter has no
							// corresponding field.
							textWriter.WriteElementString("Regex",Boolean.FalseString);

							textWriter.WriteEndElement();
							textWriter.Flush();
						}
						textWriter.WriteEndElement();
						textWriter.Flush();

						textWriter.WriteStartElement("NotNotifyFilter");
						for( int j=0; j< filter.NotNotifyFilterList.Count; j++ )
						{
							com.ZensaRo.MailCheckIt.MailFilter mailFilter = (com.ZensaRo.MailCheckIt.MailFilter)filter.NotNotifyFilterList[j];
							textWriter.WriteStartElement("Filter");

							textWriter.WriteAttributeString("Use", mailFilter.IsUse.ToString());
							textWriter.WriteElementString("HeaderName",mailFilter.HeaderName);
							textWriter.WriteElementString("HeaderValue",mailFilter.HeaderValue);
							textWriter.WriteElementString("Condition",XmlConvert.ToString(mailFilter.Condition));
							textWriter.WriteElementString("NotContainHeader",mailFilter.IsCountOut4Name.ToString());
							textWriter.WriteElementString("Equation",mailFilter.IsEquation.ToString());
							textWriter.WriteElementString("Regex",Boolean.FalseString);

							textWriter.WriteEndElement();
							textWriter.Flush();
						}
						textWriter.WriteEndElement();
						textWriter.Flush();

						textWriter.WriteStartElement("DeleteFilter");
						for( int j=0; j< filter.DeleteFilterList.Count; j++ )
						{
							com.ZensaRo.MailCheckIt.MailFilter mailFilter = (com.ZensaRo.MailCheckIt.MailFilter)filter.DeleteFilterList[j];
							textWriter.WriteStartElement("Filter");

							textWriter.WriteAttributeString("Use", mailFilter.IsUse.ToString());
							textWriter.WriteElementString("HeaderName",mailFilter.HeaderName);
							textWriter.WriteElementString("HeaderValue",mailFilter.HeaderValue);
							textWriter.WriteElementString("Condition",XmlConvert.ToString(mailFilter.Condition));
							textWriter.WriteElementString("NotContainHeader",mailFilter.IsCountOut4Name.ToString());
							textWriter.WriteElementString("Equation",mailFilter.IsEquation.ToString());
							textWriter.WriteElementString("Regex",Boolean.FalseString);

							textWriter.WriteEndElement();
							textWriter.Flush();
						}
						textWriter.WriteEndElement();
						textWriter.Flush();

						// Closes the Filters root; the writer is closed in the finally block.
						textWriter.WriteEndElement();
						textWriter.Flush();
					}
					catch(Exception textWriterEx)
					{
						// The caught exception is not attached as an inner exception, so callers
						// see only this message.
						throw new Exception("フィルタ変換中に例外が発生しました");
					}
					finally
					{
						// Closing the writer also closes its stream, on success or failure; errors
						// from Close are ignored.
						if( textWriter != null)
						{
							try
							{
								textWriter.Close();
								textWriter = null;
							}
							catch( Exception textWriterCloseEx )
							{
							}
						}
					}
				}
			}
			catch(Exception ex)
			{
				throw;
			}
		}

		/// <summary>
		/// アカウントのフィルタ情報を取得します
		/// </summary>
		/// <param name="accountNo">サーバNo</param>
		/// <returns>フィルタ情報</returns>
		private com.ZensaRo.MailCheckIt.MailFilterManager GetMailFilterManager( int accountNo )
		{
			Stream stream = null;
			com.ZensaRo.MailCheckIt.MailFilterManager filter = null;

			try
			{
				// Same layout DoConvert scans: parent of the startup directory, then ACCOUNT, then
				// AccountN, then filter.bin.
				FileInfo accountFile = new FileInfo(
					System.Windows.Forms.Application.StartupPath + Path.DirectorySeparatorChar +
					".." + Path.DirectorySeparatorChar +
					ACCOUNT_PATH + Path.DirectorySeparatorChar +
					"Account" +
					accountNo + Path.DirectorySeparatorChar +
					"filter.bin");

				if( accountFile.Exists )
				{
					System.Runtime.Serialization.IFormatter binFormatter = new BinaryFormatter();
					// The binder makes Deserialize fail on any type name outside KnownTypeBinder's
					// list.
					binFormatter.Binder = new KnownTypeBinder();
					stream = new FileStream( accountFile.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
					filter = (com.ZensaRo.MailCheckIt.MailFilterManager) binFormatter.Deserialize( stream );
				}
				else
				{
					// This exception is caught just below and replaced by one with the same
					// message.
					throw new Exception("アカウントの設定ファイル読込中に例外が発生しました。");
				}
			}
			catch(Exception ex)
			{
				throw new Exception("アカウントの設定ファイル読込中に例外が発生しました。");
			}
			finally
			{
				// The input stream is closed whether deserialization succeeded or threw.
				if( stream != null)
				{
					try
					{
						stream.Close();
						stream = null;
					}
					catch( Exception streamEx )
					{
					}
				}
			}

			return filter;
		}

		/// <summary>
		/// 拡張ヘッダ情報の変換を行います
		/// </summary>
		private void DoConvert4ExtHeader()
		{
			try
			{
				// A single file directly under the parent of the startup directory, not one per
				// account.
				FileInfo fi = new FileInfo(
					System.Windows.Forms.Application.StartupPath + Path.DirectorySeparatorChar +
					".." + Path.DirectorySeparatorChar +
					"ExtHeader.bin" );

				// If the file is missing, the method writes nothing and returns without error.
				if( fi.Exists )
				{
					System.Runtime.Serialization.IFormatter binFormatter = new BinaryFormatter();
					binFormatter.Binder = new KnownTypeBinder();
					FileStream fileStream = new FileStream( fi.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
					// The root object must be an ArrayList, or the cast throws.
					ArrayList ExtHeaderList = (ArrayList)binFormatter.Deserialize( fileStream );
					// The input is closed before the output file is opened.
					fileStream.Close();

					// FileMode.Create truncates any existing ExtHeader.xml.
					fileStream = new FileStream(
						System.Windows.Forms.Application.StartupPath + Path.DirectorySeparatorChar +
						Path.DirectorySeparatorChar +
						".." + Path.DirectorySeparatorChar +
						"ExtHeader.xml",
						FileMode.Create,
						FileAccess.Write,
						FileShare.None );

					XmlTextWriter textWriter = new XmlTextWriter(	fileStream, System.Text.Encoding.Default );
					textWriter.Formatting = Formatting.Indented;

					textWriter.WriteStartDocument(false);

					textWriter.WriteStartElement("ExtendHeaders");

					for( int j=0; j< ExtHeaderList.Count; j++ )
					{
						// Each entry becomes one Header element holding its ToString text; for a
						// string entry that is the string itself.
						textWriter.WriteElementString("Header", ExtHeaderList[j].ToString());
						textWriter.Flush();
					}

					textWriter.WriteEndElement();
					textWriter.Flush();
					textWriter.Close();
				}
			}
			catch(Exception textWriterEx)
			{
				// Every failure in this method, including binder rejections, reaches the caller as
				// this one message.
				throw new Exception("拡張ヘッダ変換中に例外が発生しました");
			}
		}
		#endregion

		/// <summary>
		/// 設定ファイルに含まれる既知の型だけを復元します
		/// </summary>
		private sealed class KnownTypeBinder : System.Runtime.Serialization.SerializationBinder
		{
			/// <summary>
			/// Matches on the full type name only and ignores assemblyName, so stored names resolve
			/// to these definitions whatever assembly wrote the file.
			/// "System.Collections.ArrayList" matches, while an unlisted name such as
			/// "System.Collections.Hashtable" throws SerializationException and stops Deserialize.
			/// </summary>
			public override Type BindToType( string assemblyName, string typeName )
			{
				Type[] knownTypes = new Type[] {
					typeof(com.ZensaRo.MailCheckIt.MailFilterManager),
					typeof(com.ZensaRo.MailCheckIt.MailFilter),
					typeof(ArrayList),
					typeof(object[]),
					typeof(string) };

				foreach( Type knownType in knownTypes )
				{
					if( knownType.FullName == typeName )
					{
						return knownType;
					}
				}
				throw new System.Runtime.Serialization.SerializationException( "Unexpected type: " + typeName );
			}
		}
	}
}
