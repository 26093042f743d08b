// Mail Check It! Ver1.x のスタンドイン（代替品）です。
// 本物の Ver1.x はここでは入手できないため、FilterConverter が変換する設定ファイルを
// Ver1.x と同じく BinaryFormatter で保存するだけの小さなコンソールプログラムです。
// 使い方: mono MailCheckIt.exe <Mail Check It! フォルダ>
using System;
using System.IO;
using System.Collections;
using System.Runtime.Serialization.Formatters.Binary;
using com.ZensaRo.MailCheckIt;

namespace MailCheckIt
{
	internal class Program
	{
		static void Main( string[] args )
		{
			string root = args[0];

			MailFilterManager account0 = new MailFilterManager();
			account0.NotifyFilterList.Add( NewFilter( true, "From", "山田 <yamada@example.jp> & \"営業\"", 1, false, true ) );
			account0.NotifyFilterList.Add( NewFilter( false, "Subject", "セール", 2, true, false ) );
			account0.NotNotifyFilterList.Add( NewFilter( true, "X-Mailer", "", 0, false, false ) );
			account0.DeleteFilterList.Add( NewFilter( true, "Subject", "未承諾広告※", 3, false, false ) );
			Save( Path.Combine( root, "ACCOUNT", "Account0", "filter.bin" ), account0 );

			MailFilterManager account1 = new MailFilterManager();
			account1.NotifyFilterList.Add( NewFilter( true, "To", "me@example.com", 0, false, false ) );
			Save( Path.Combine( root, "ACCOUNT", "Account1", "filter.bin" ), account1 );

			Save( Path.Combine( root, "ExtHeader.bin" ), new ArrayList( new string[] { "X-Mailer", "X-Priority", "List-Id" } ) );
		}

		private static MailFilter NewFilter( bool isUse, string headerName, string headerValue, int condition, bool isCountOut4Name, bool isEquation )
		{
			MailFilter filter = new MailFilter();
			filter.IsUse = isUse;
			filter.HeaderName = headerName;
			filter.HeaderValue = headerValue;
			filter.Condition = condition;
			filter.IsCountOut4Name = isCountOut4Name;
			filter.IsEquation = isEquation;
			return filter;
		}

		private static void Save( string path, object settings )
		{
			Directory.CreateDirectory( Path.GetDirectoryName( path ) );
			using( FileStream stream = new FileStream( path, FileMode.Create, FileAccess.Write ) )
			{
				new BinaryFormatter().Serialize( stream, settings );
			}
		}
	}
}
