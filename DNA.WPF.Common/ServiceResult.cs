/*
 * Serializable result returned by every service operation, carrying the payload or an error code
 * and message, plus the auth code and service version.
 */
using Ralmefen.DNA.Common.Fido2;
using System;
using System.ServiceModel;

namespace DNA.WPF.Common
{
	[Serializable()]
	public class ServiceResult
	{
		public string AuthCode
		{
			get;
			set;
		}

		public string Result
		{
			get;
			set;
		}

		public int ErrorCode
		{
			get;
			set;
		}

		public string ErrorMessage
		{
			get;
			set;
		}

		public string ServiceVersion
		{
			get;
			set;
		}

	}
}
