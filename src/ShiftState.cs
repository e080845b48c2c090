/*
 * Mutable per-instance state made of flags, values, timers, a pending state, an offset list, a
 * pose tracker, pose samples and frame markers that start at -1.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FirstPersonView
{
	internal sealed class ShiftState
	{
		public bool Running;
		public float Value;
		public float Env;
		public float EnvOld;
		public float Travel;
		public float RiseLeft;
		public float RiseFrom;
		public bool GroupChanged;
		public float Dwell;
		public float LastLook;
		public float LastYaw;
		public float Lift;
		public float LiftAge;
		public float Held;
		public bool Pending;
		public float PendingLeft;
		public readonly List<Vector3> Offsets = new List<Vector3>();
		public readonly PoseTracker Pose = new PoseTracker();
		public readonly PoseSamples Samples = new PoseSamples();
		public int MotionFrame = -1;
		public Quaternion LastRotation = Quaternion.identity;
		public Vector3 LastOffset = Vector3.zero;
		public bool EnvValid;
		public float EnvPitch;
		public float EnvYaw;
		public float EnvFov;
		public float EnvAspect;
		public bool Blocked;
		public bool Easing;
		public float EaseRate;
		public float BackAmount;
		public Vector3 BackDir;
		public int BackFrame = -1;
		public Vector3 ReferenceLocal;
		public Vector3 FoundLocal;
		public int FoundFrame = -1;
		public int ChangeSeen;

		/// <summary>
		/// Clears the running, value, envelope, timer, pending, motion, blocked, easing and back
		/// fields and resets Pose. RiseFrom, LastLook, LastYaw, EaseRate, the envelope pitch, yaw,
		/// fov and aspect, ReferenceLocal, FoundLocal, FoundFrame, ChangeSeen, Offsets and Samples
		/// keep their values.
		/// </summary>
		public void Reset()
		{
			Running = false;
			Value = 0f;
			Env = 0f;
			EnvOld = 0f;
			Travel = 0f;
			RiseLeft = 0f;
			GroupChanged = false;
			Dwell = 0f;
			Lift = 0f;
			LiftAge = 0f;
			Held = 0f;
			Pending = false;
			PendingLeft = 0f;
			MotionFrame = -1;
			LastRotation = Quaternion.identity;
			LastOffset = Vector3.zero;
			EnvValid = false;
			Blocked = false;
			Easing = false;
			BackAmount = 0f;
			BackDir = Vector3.zero;
			BackFrame = -1;
			Pose.Reset();
		}
	}
}
