/*
 * Holds the code, message, target and inner error of an OData error through plain get/set pairs.
 * Instance annotations are kept in two places: the collection managed by the ODataAnnotatable base
 * and an InstanceAnnotationDictionary annotation. Reads prefer the collection and fall back to the
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Microsoft.Data.OData
{
	[Serializable]
	[DebuggerDisplay("{ErrorCode}: {Message}")]
	internal sealed class ODataError : ODataAnnotatable
	{
		private string errorCode;
		private string message;
		private string errorTarget;
		private ODataInnerError innerError;

		public ODataError()
		{
		}

		public string GetErrorCode()
		{
			return errorCode;
		}

		public void SetErrorCode(string value)
		{
			errorCode = value;
		}

		public string GetMessage()
		{
			return message;
		}

		public void SetMessage(string value)
		{
			message = value;
		}

		public string GetErrorTarget()
		{
			return errorTarget;
		}

		public void SetErrorTarget(string value)
		{
			errorTarget = value;
		}

		public ODataInnerError GetInnerError()
		{
			return innerError;
		}

		public void SetInnerError(ODataInnerError value)
		{
			innerError = value;
		}

		public ICollection<ODataInstanceAnnotation> GetAnnotationCollection()
		{
			return GetInstanceAnnotationsCore();
		}

		public void SetAnnotationCollection(ICollection<ODataInstanceAnnotation> value)
		{
			SetInstanceAnnotationsCore(value);
		}

		/// <summary>
		/// Returns the base collection when it has entries. Otherwise it projects each dictionary
		/// pair into a new ODataInstanceAnnotation, and with neither it returns an empty sequence.
		/// The projection is lazy, so it builds new objects on each enumeration.
		/// </summary>
		internal IEnumerable<ODataInstanceAnnotation> GetInstanceAnnotations()
		{
			if(GetAnnotationCollection().Count > 0)
			{
				return GetAnnotationCollection();
			}
			InstanceAnnotationDictionary annotations = this.GetAnnotation<InstanceAnnotationDictionary>();
			if(annotations != null && annotations.GetCount() > 0)
			{
				return ((IEnumerable<KeyValuePair<string, ODataValue>>)annotations).Select(pair => new ODataInstanceAnnotation(pair.Key, pair.Value));
			}
			return Enumerable.Empty<ODataInstanceAnnotation>();
		}

		/// <summary>
		/// Writes the converted value to both stores: the dictionary under its name and the
		/// collection as a new entry. Either read path in GetInstanceAnnotations then sees it.
		/// </summary>
		internal void AddInstanceAnnotation(string name, object value)
		{
			ODataValue odataValue = ODataValueConverter.ToODataValue(value);
			this.GetOrCreateAnnotation<InstanceAnnotationDictionary>().Set(name, odataValue);
			GetAnnotationCollection().Add(new ODataInstanceAnnotation(name, odataValue));
		}
	}
}
