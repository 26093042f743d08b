/*
 * Defines the serializable data classes that filter.bin deserializes into. MailFilterManager holds
 * three ArrayLists of MailFilter entries, and each MailFilter holds one rule's settings in fields
 * exposed by get/set properties. BinaryFormatter restores objects field by field, so these fields
 * must match what was stored, while FilterConverter reads the properties to build filter.xml.
 */
using System;
using System.Collections;

namespace com.ZensaRo.MailCheckIt
{
	/// <summary>
	/// MailFilter filter に関連する情報・メソッドを定義します。
	/// </summary>
	[Serializable]
	internal class MailFilter
	{
		/// <summary>Contructor</summary>
		internal MailFilter()
		{
		}

		/// <summary>
		/// These initializers run only through the constructor; BinaryFormatter does not run them,
		/// so deserialized values come entirely from the stream.
		/// </summary>
		private bool isUse = false;
		private string headerName = "";
		private string headerValue = "";
		/// <summary>
		/// Kept as a raw int code and copied unchanged as a number into the Condition element.
		/// </summary>
		private int condition = 0;
		private bool isCountOut4Name = false;
		private bool isEquation = false;

		/// <summary>この設定を使用するか？ Property</summary>
		internal bool IsUse
		{
			get
			{
				return isUse;
			}
			set
			{
				isUse = value;
			}
		}

		/// <summary>ヘッダ名 Property</summary>
		internal string HeaderName
		{
			get
			{
				return headerName;
			}
			set
			{
				headerName = value;
			}
		}

		/// <summary>名前が含まない</summary>
		internal bool IsCountOut4Name
		{
			get
			{
				return isCountOut4Name;
			}
			set
			{
				isCountOut4Name = value;
			}
		}

		/// <summary>検索(含む)文字 Property</summary>
		internal string HeaderValue
		{
			get
			{
				return headerValue;
			}
			set
			{
				headerValue = value;
			}
		}

		/// <summary>一致条件 Property</summary>
		internal int Condition
		{
			get
			{
				return condition;
			}
			set
			{
				condition = value;
			}
		}

		/// <summary>同値条件を使用するか？ Property</summary>
		internal bool IsEquation
		{
			get
			{
				return isEquation;
			}
			set
			{
				isEquation = value;
			}
		}
	}

	/// <summary>
	/// MailFilterManager フィルタでのメール情報を管理します。
	/// </summary>
	[Serializable]
	public class MailFilterManager
	{
		/// <summary>
		/// Each list is expected to hold only MailFilter objects; the setters replace a list
		/// without any check.
		/// </summary>
		private ArrayList notifyFilterList = new ArrayList();
		private ArrayList notNotifyFilterList = new ArrayList();
		private ArrayList deleteFilterList = new ArrayList();

		/// <summary>通知フィルタ配列リスト Property</summary>
		public ArrayList NotifyFilterList
		{
			get
			{
				return notifyFilterList;
			}
			set
			{
				notifyFilterList = value;
			}
		}

		/// <summary>非通知フィルタ配列リスト Property</summary>
		public ArrayList NotNotifyFilterList
		{
			get
			{
				return notNotifyFilterList;
			}
			set
			{
				notNotifyFilterList = value;
			}
		}

		/// <summary>削除フィルタ配列リスト Property</summary>
		public ArrayList DeleteFilterList
		{
			get
			{
				return deleteFilterList;
			}
			set
			{
				deleteFilterList = value;
			}
		}
	}
}
