/*
 * Public suppression value; the setter clamps it to 0 through 1 and stores NaN as 0.
 */
using UnityEngine;

namespace FirstPersonView
{
	public static class FirstPersonViewApi
	{
		static float suppression;

		public static float ExternalSuppression
		{
			get { return suppression; }
			set { suppression = float.IsNaN(value) ? 0f : Mathf.Clamp01(value); }
		}
	}
}
