/*
 * Orders versions by application update order, then module update order, then application and
 * module key names, then date, each key consulted only when all earlier ones tie.
 */
using System;
using System.Collections.Generic;

namespace PelteMex.LiveUpdate.DataAccess
{
	/// <summary>
	/// Describe metodi per l'ordinamento delle versioni
	/// </summary>
	public class SorterByPriority : IComparer<VersionData>
	{
		public int Compare(VersionData x, VersionData y)
		{
			int result = 0;

			// x.Parent is the module holding the version and x.Parent.Parent its application, so
			// both must be set before sorting.
			int appValueX = x.Parent.Parent.UpdateOrder;
			int appValueY = y.Parent.Parent.UpdateOrder;

			int modValueX = x.Parent.UpdateOrder;
			int modValueY = y.Parent.UpdateOrder;

			result = appValueX.CompareTo(appValueY);

			if (result == 0)
			{
				result = modValueX.CompareTo(modValueY);
			}

			if (result == 0)
			{
                result = x.Parent.Parent.KeyName.CompareTo(y.Parent.Parent.KeyName);
			}

			if (result == 0)
			{
				result = x.Parent.KeyName.CompareTo(y.Parent.KeyName);
			}

			if (result == 0)
			{
				result = x.Date.CompareTo(y.Date);
			}

			return result;
		}
	}
}
