/*
 * Runs MailCheckIt.exe to write filter.bin for Account0 and Account1, plus ExtHeader.bin, into a
 * fresh temporary folder, then copies FilterConverter.exe into its FilterConverter subfolder.
 * Convert starts the converter there, drives its windows with xdotool and returns what it printed.
 * Each test checks that output and which filter.xml and ExtHeader.xml files exist or what they
 * contain. xUnit creates a new instance for each test, so the constructor and Dispose give every
 * test its own folder.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using com.ZensaRo.MailCheckIt;
using Xunit;

namespace FilterConverter.Tests
{
	/// <summary>
	/// 利用者と同じく、スタンドインが書いた Mail Check It! フォルダの中の FilterConverter フォルダから
	/// FilterConverter を起動し、確認ボタンを押して変換結果を確かめます。
	/// 画面を共有するため、テストはこのクラスの中で順に実行します。
	/// </summary>
	public class ConversionTests : IDisposable
	{
		private static readonly string BUILD_PATH = AppDomain.CurrentDomain.BaseDirectory;

		/// <summary>
		/// A random name under the temp path, fixed per instance; Dispose removes the whole tree.
		/// </summary>
		private readonly string root = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() );

		public ConversionTests()
		{
			// Both paths are quoted so a path with spaces stays one argument; a run over 60
			// seconds or a non-zero exit fails the test before any conversion.
			using( Process mailCheckIt = Process.Start( "mono", "\"" + Path.Combine( BUILD_PATH, "MailCheckIt.exe" ) + "\" \"" + root + "\"" ) )
			{
				Assert.True( mailCheckIt.WaitForExit( 60000 ) && mailCheckIt.ExitCode == 0 );
			}
			// The converter runs with this subfolder as its working directory, while the tests
			// look for its results one level up, beside the .bin files.
			Directory.CreateDirectory( Path.Combine( root, "FilterConverter" ) );
			File.Copy( Path.Combine( BUILD_PATH, "FilterConverter.exe" ), Path.Combine( root, "FilterConverter", "FilterConverter.exe" ) );
		}

		public void Dispose()
		{
			Directory.Delete( root, true );
		}

		[Fact]
		public void ConvertsEachAccountAndExtHeader()
		{
			// Output containing Exception counts as failure; the values below match the NewFilter
			// calls in MailCheckIt.exe, with IsCountOut4Name read back as NotContainHeader and
			// IsEquation as Equation.
			Assert.DoesNotContain( "Exception", Convert() );

			Assert.Equal(
				"Filters: NotifyFilter(" +
				"Use=True HeaderName=From HeaderValue=山田 <yamada@example.jp> & \"営業\" Condition=1 NotContainHeader=False Equation=True Regex=False; " +
				"Use=False HeaderName=Subject HeaderValue=セール Condition=2 NotContainHeader=True Equation=False Regex=False) " +
				"NotNotifyFilter(Use=True HeaderName=X-Mailer HeaderValue= Condition=0 NotContainHeader=False Equation=False Regex=False) " +
				"DeleteFilter(Use=True HeaderName=Subject HeaderValue=未承諾広告※ Condition=3 NotContainHeader=False Equation=False Regex=False)",
				Filters( 0 ) );
			// Account1 has only one notify filter, yet both other lists must still appear as empty
			// elements.
			Assert.Equal(
				"Filters: NotifyFilter(Use=True HeaderName=To HeaderValue=me@example.com Condition=0 NotContainHeader=False Equation=False Regex=False) " +
				"NotNotifyFilter() DeleteFilter()",
				Filters( 1 ) );

			// The Header elements must keep the order of the ArrayList saved in ExtHeader.bin.
			XElement extendHeaders = XDocument.Load( Path.Combine( root, "ExtHeader.xml" ) ).Root;
			Assert.Equal( "ExtendHeaders", extendHeaders.Name );
			Assert.Equal( new string[] { "X-Mailer", "X-Priority", "List-Id" }, extendHeaders.Elements( "Header" ).Select( header => header.Value ) );
		}

		/// <summary>
		/// 読めないアカウントで変換は失敗し、それより前のアカウントだけが変換され、拡張ヘッダは変換されません
		/// </summary>
		[Theory]
		[InlineData( false )]	// Account2 フォルダに filter.bin がない
		[InlineData( true )]	// filter.bin に KnownTypeBinder が知らない型 (Hashtable) がある
		public void FailsAtUnreadableAccount( bool hasUnknownType )
		{
			// Account2 comes after Account0 and Account1; when hasUnknownType is false the folder
			// is left empty.
			string account2 = Path.Combine( root, "ACCOUNT", "Account2" );
			Directory.CreateDirectory( account2 );
			if( hasUnknownType )
			{
				MailFilterManager filter = new MailFilterManager();
				// A Hashtable goes where MailFilter objects normally sit.
				filter.NotifyFilterList.Add( new Hashtable() );
				using( FileStream stream = File.Create( Path.Combine( account2, "filter.bin" ) ) )
				{
					new BinaryFormatter().Serialize( stream, filter );
				}
			}

			Assert.Contains( "アカウントの設定ファイル読込中に例外が発生しました。", Convert() );
			Assert.True( File.Exists( FilterXml( 0 ) ) );
			Assert.True( File.Exists( FilterXml( 1 ) ) );
			Assert.False( File.Exists( FilterXml( 2 ) ) );
			Assert.False( File.Exists( Path.Combine( root, "ExtHeader.xml" ) ) );
		}

		[Fact]
		public void ConvertsAccountsWithoutExtHeader()
		{
			// Without ExtHeader.bin the accounts must still convert with no exception printed, and
			// no ExtHeader.xml may appear.
			File.Delete( Path.Combine( root, "ExtHeader.bin" ) );

			Assert.DoesNotContain( "Exception", Convert() );
			Assert.True( File.Exists( FilterXml( 0 ) ) );
			Assert.True( File.Exists( FilterXml( 1 ) ) );
			Assert.False( File.Exists( Path.Combine( root, "ExtHeader.xml" ) ) );
		}

		private string FilterXml( int accountNo )
		{
			return Path.Combine( root, "ACCOUNT", "Account" + accountNo, "filter.xml" );
		}

		/// <summary>
		/// filter.xml を「要素名(フィルタ; …)」の形の一行にします
		/// </summary>
		private string Filters( int accountNo )
		{
			XElement filters = XDocument.Load( FilterXml( accountNo ) ).Root;
			// Use comes from an attribute and the rest from child elements in document order, so
			// for Account1 this gives "Filters: NotifyFilter(Use=True HeaderName=To … Regex=False)
			// NotNotifyFilter() DeleteFilter()".
			return filters.Name + ": " + string.Join( " ", filters.Elements().Select( list => list.Name + "(" +
				string.Join( "; ", list.Elements( "Filter" ).Select( filter => "Use=" + (string)filter.Attribute( "Use" ) + " " +
					string.Join( " ", filter.Elements().Select( value => value.Name + "=" + value.Value ) ) ) ) + ")" ) );
		}

		/// <summary>
		/// FilterConverter を起動して確認を押し、メッセージボックスを閉じて、出力を返します
		/// </summary>
		private string Convert()
		{
			// The relative exe name resolves against WorkingDirectory; redirecting stdout needs
			// UseShellExecute false, and UTF-8 keeps the Japanese message comparable.
			ProcessStartInfo startInfo = new ProcessStartInfo( "mono", "FilterConverter.exe" );
			startInfo.WorkingDirectory = Path.Combine( root, "FilterConverter" );
			startInfo.UseShellExecute = false;
			startInfo.RedirectStandardOutput = true;
			startInfo.StandardOutputEncoding = Encoding.UTF8;
			using( Process converter = Process.Start( startInfo ) )
			{
				// Reading starts before the window steps so a full pipe cannot stall the
				// converter; the result is only taken after Kill ends the stream.
				Task<string> output = converter.StandardOutput.ReadToEndAsync();
				try
				{
					// One window means the main form is up and Return presses confirm; two means
					// the message box is open; back to one means it closed.
					WaitForWindows( 1 );
					Xdotool( "key Return" );
					WaitForWindows( 2 );	// メッセージボックス
					Xdotool( "key Return" );
					WaitForWindows( 1 );
					Thread.Sleep( 1000 );	// 失敗時の例外が出力されるまで
				}
				finally
				{
					// Runs even when a wait times out, so no converter process outlives the test.
					converter.Kill();
				}
				return output.Result;
			}
		}

		private static void WaitForWindows( int count )
		{
			// Up to 150 polls at 200 ms, about 30 seconds; xdotool prints one window id per line
			// and the count must match exactly.
			for( int i = 0; i < 150; i++ )
			{
				if( Xdotool( "search --onlyvisible --name FilterConverter" ).Split( new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries ).Length == count )
				{
					return;
				}
				Thread.Sleep( 200 );
			}
			throw new TimeoutException( "FilterConverter のウィンドウが " + count + " 個になりません" );
		}

		private static string Xdotool( string arguments )
		{
			ProcessStartInfo startInfo = new ProcessStartInfo( "xdotool", arguments );
			startInfo.UseShellExecute = false;
			startInfo.RedirectStandardOutput = true;
			using( Process xdotool = Process.Start( startInfo ) )
			{
				// All output is read before WaitForExit so xdotool cannot block on a full pipe; no
				// match gives an empty string, counted as zero windows.
				string output = xdotool.StandardOutput.ReadToEnd();
				xdotool.WaitForExit();
				return output;
			}
		}
	}
}
