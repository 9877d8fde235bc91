using System;

namespace iStatServerService
{
	/// <summary>
	/// One history slot shared by every item of a multiple-item stat; it is stored in the
	/// prefix + table + "_id" tables.
	/// </summary>
	class MultipleSampleIndex
	{
		public long SampleID { get; set; }
		public double Time { get; set; }
		public int Empty { get; set; }
	}
}
