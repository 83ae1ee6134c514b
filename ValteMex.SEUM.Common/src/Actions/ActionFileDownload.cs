/*
 * Holds the settings for a file download step: whether the file is actually downloaded or only
 * requested, an optional cap on how many bytes are fetched, and optional checks on the file name
 * and size, each with its own relation. Description turns the enabled options into a readable
 * sentence using the relation labels, ToString dumps every setting for diagnostics, and Accept
 * hands the action to a visitor.
 */
using System.Xml.Serialization;
using System.Text;

namespace ValteMex.SEUM.Common.Actions
{
	public class ActionFileDownload : ActionBase
	{
		#region Relation labels
		/// <summary>
		/// Phrases placed in Description between the checked attribute and the expected value,
		/// chosen by GetRelationLabel.
		/// </summary>
		public const string equalsLabel = "is equal to";
		public const string containsLabel = "contains";
		public const string startsLabel = "starts with";
		public const string endsLabel = "ends with";

		public const string greaterLabel = "is greater than";
		public const string greaterEqualLabel = "is greater than or equal to";

		public const string smallerLabel = "is smaller than";
		public const string smallerEqualLabel = "is smaller than or equal to";

		public const string notEqualsLabel = "is not equal to";
		public const string notContainsLabel = "does not contain";
		public const string notStartsLabel = "does not start with";
		public const string notEndsLabel = "does not end with";

		public const string notGreaterLabel = "is not greater than";
		public const string notGreaterEqualLabel = "is not greater than or equal to";

		public const string notSmallerLabel = "is not smaller than";
		public const string notSmallerEqualLabel = "is not smaller than or equal to";
		#endregion

		public ActionFileDownload()
			: base(ActionType.FileDownload)
		{
		}

		public bool DownloadFile { get; set; }

		public bool UseFileName { get; set; }

		public bool UseFileSize { get; set; }

		/// <summary>
		/// When false, MaxDownloadSize is left out of both Description and ToString.
		/// </summary>
		public bool UseMaxDownloadSize { get; set; }

		public string FileName { get; set; }

		public long FileSize { get; set; }

		/// <summary>
		/// download only first X bytes of file instead of downloading whole file
		/// </summary>
		public long MaxDownloadSize { get; set; }

		public FileAttributeRelation FileNameRelation { get; set; }

		public FileAttributeRelation FileSizeRelation { get; set; }

		public override string ToString()
		{
			// Placeholders are filled out of argument order: {6} and {7} print the UseFileName and
			// UseFileSize flags as True or False next to their checks, and {8} is empty unless the
			// download size is capped.
			return string.Format("{0} FileName({6}) {1} {2}, FileSize({7}) {3} {4} bytes {5} {8}",
				base.ToString(),
				this.FileNameRelation,
				this.FileName,
				this.FileSizeRelation,
				this.FileSize,
				this.DownloadFile ? "download" : "request only",
				this.UseFileName,
				this.UseFileSize,
				this.UseMaxDownloadSize ? "first " + this.MaxDownloadSize + " bytes" : string.Empty);
		}

		public override string Description
		{
			get
			{
				// Each enabled option appends its own clause, e.g. a cap of 1024 bytes plus a name
				// check with EndsWith and ".pdf" gives "Download first 1024 bytes of file and
				// check that file name ends with '.pdf'".
				var descriptionBuilder = new StringBuilder("Download");
				if(this.UseMaxDownloadSize)
				{
					descriptionBuilder.AppendFormat(" first {0} bytes of", this.MaxDownloadSize);
				}
				descriptionBuilder.Append(" file");
				if(this.UseFileName)
				{
					descriptionBuilder.AppendFormat(" and check that file name {0} '{1}'", this.GetRelationLabel(this.FileNameRelation), this.FileName);
				}
				if(this.UseFileSize)
				{
					descriptionBuilder.AppendFormat(" and check that file size {0} {1} bytes", this.GetRelationLabel(this.FileSizeRelation), this.FileSize);
				}
				return descriptionBuilder.ToString();
			}
		}

		public override void Accept(IActionVisitor visitor)
		{
			visitor.Visit(this);
		}

		private string GetRelationLabel(FileAttributeRelation relation)
		{
			switch(relation)
			{
				case FileAttributeRelation.Equals:
					{
						return equalsLabel;
					}
				case FileAttributeRelation.Contains:
					{
						return containsLabel;
					}
				case FileAttributeRelation.StartsWith:
					{
						return startsLabel;
					}
				case FileAttributeRelation.EndsWith:
					{
						return endsLabel;
					}
				case FileAttributeRelation.Greater:
					{
						return greaterLabel;
					}
				case FileAttributeRelation.GreaterOrEqual:
					{
						return greaterEqualLabel;
					}
				case FileAttributeRelation.Smaller:
					{
						return smallerLabel;
					}
				case FileAttributeRelation.SmallerOrEqual:
					{
						return smallerEqualLabel;
					}
				// Any relation without a case here is shown by its enum name instead of a phrase.
				default:
					{
						return relation.ToString();
					}
			}
		}
	}
}
