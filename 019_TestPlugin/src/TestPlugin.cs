/*
 * Decodes a byte-array input with Encoding.Default, adds it wrapped in <A> tags under key "1", and
 * returns a ClassRet holding 0 on success or 1 on failure.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ForwardContracts;

namespace TestPlugin
{
	public class ClassRet : IReturnType
	{
		private long m_error;
		public ClassRet(int inError)
		{
			m_error = inError;
		}
		public long Result()
		{
			return m_error;
		}
		public string GetMessageError()
		{
			return m_error.ToString();
		}
		public object GetErrorForPos()
		{
			// Uses the same <A> wrapping as Translate's output, so error code 1 becomes
			// "<A>1</A>".
			return "<A>" + m_error.ToString() + "</A>";
		}
		public object GetErrorData()
		{
			return null;
		}
	}
	public class CTestTranslator : IPosPlugin
	{
		public IReturnType Translate(object in_Val, ref List<KeyValuePair<string, object>> out_Val)
		{
			int retResult = 0;
			// Input that is not a byte array, including null, becomes null here and returns code
			// 1.
			byte[] inBytes = in_Val as byte [];
			string sVal = inBytes != null ? Encoding.Default.GetString(inBytes) : null;
			if (sVal!=null)
			{
				out_Val.Add(new KeyValuePair<string, object>("1", "<A>" + sVal + "</A>"));
			}
			else
			{
				retResult = 1;
			}
			return new ClassRet(retResult);
		}
		public string GetPluginType()
		{
			return "test";
		}
		public string GetFullDescription()
		{
			return "Test Plugin";
		}
		/// <summary>
		/// Handlers are discarded, so subscribers never receive errors.
		/// </summary>
		public event EventHandler<PosErrorEventArgs> OnPosError
		{
			add
			{
			}
			remove
			{
			}
		}
	}
}
