/*
 * Keeps the newest sample first and trims entries past 602 from the end.
 */
using System;
using System.Collections.Generic;

namespace iStatServerService
{
	public class FixedSizedList<T> : List<T>
	{
		public void Trim()
		{
			while (Count > 602)
			{
				RemoveAt(Count - 1);
			}
		}

		public void AddSample(T sample)
		{
			this.Insert(0, sample);
			this.Trim();
		}
	}
}
