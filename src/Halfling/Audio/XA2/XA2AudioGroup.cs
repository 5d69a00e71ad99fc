/*
 * Backs an audio group with an XAudio2 submix voice. A root group sends to the mastering voice,
 * and a child group sends to its parent's submix, so a group's volume and filter act on everything
 * routed through it. Speed is not set on a voice: it is multiplied down the group tree into
 * TotalSpeed, and each instance reads that value when it updates its own voice. Each group
 * registers itself with the manager as an owned disposable and deregisters on dispose.
 */
using System;
using SharpDX.XAudio2;
using Halfling.Assets;
using Halfling.Timing;

namespace Halfling.Audio.XA2
{
	internal class XA2AudioGroup : AudioGroup
	{
		private readonly XA2AudioManager _aud;
		private readonly int _processingStage;
		private WeakReference<IDisposable> _weakReference;

		// for AudioGroup
		private float p_volume = 1f;
		public override float Volume
		{
			get
			{
				return p_volume;
			}
			set
			{
				if (value < 0f)
				{
					throw new ArgumentOutOfRangeException(nameof(value), "Volume must not be less than zero.");
				}
				if (!value.Equals(p_volume))
				{
					p_volume = value;
					// The value sent to the voice is capped at 16777216, while the getter still
					// returns the requested value.
					SubmixVoice.SetVolume(Mathx.Min(value, 16777216f), 0);
				}
			}
		}

		private float p_speed = 1f;
		public override float Speed
		{
			get
			{
				return p_speed;
			}
			set
			{
				if (value < 0f)
				{
					throw new ArgumentOutOfRangeException(nameof(value), "Speed must not be less than zero.");
				}
				if (!value.Equals(p_speed))
				{
					p_speed = value;
					UpdateTotalSpeed();
				}
			}
		}

		internal float TotalSpeed { get; private set; } = 1f;

		private FilterParams? p_filter;
		public override FilterParams? Filter
		{
			get
			{
				return p_filter;
			}
			set
			{
				if (value != p_filter)
				{
					p_filter = value;
					// The conversion uses the submix's input sample rate. Setting null resets the
					// voice to the open low-pass setting.
					FilterParameters xa2FilterParams = value.ToXAudio2(SubmixVoice.VoiceDetails.InputSampleRate);
					SubmixVoice.SetFilterParameters(xa2FilterParams, 0);
				}
			}
		}

		// for XA2AudioGroup
		internal SubmixVoice SubmixVoice { get; }

		public XA2AudioGroup(XA2AudioManager aud, string name, AudioGroup parent) : base(name, parent)
		{
			_aud = aud;
			// A root group gets int.MaxValue, and each child gets one less than its parent. This
			// keeps a child's stage below the stage of the voice it sends to, which XAudio2
			// requires for submix sends.
			_processingStage = parent == null ? int.MaxValue : ((XA2AudioGroup)parent)._processingStage - 1;
			SubmixVoice = new SubmixVoice(aud.XAudio2, aud.MasteringVoice.VoiceDetails.InputChannelCount, aud.MasteringVoice.VoiceDetails.InputSampleRate, SubmixVoiceFlags.UseFilter, _processingStage);
			if (parent != null)
			{
				SubmixVoice.SetOutputVoices(new VoiceSendDescriptor(((XA2AudioGroup)parent).SubmixVoice));
			}
			else
			{
				SubmixVoice.SetOutputVoices(new VoiceSendDescriptor(aud.MasteringVoice));
			}
			// Computes TotalSpeed from the parent when the group is created.
			UpdateTotalSpeed();
			_aud.AddOwnedDisposable(this, out _weakReference);
		}

		~XA2AudioGroup()
		{
			Dispose(false);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				GC.SuppressFinalize(this);
				SubmixVoice.DestroyVoice();
				SubmixVoice.Dispose();
			}
			// Runs on both the dispose and finalizer paths, while the voice is destroyed only when
			// disposing.
			_aud.RemoveOwnedDisposable(ref _weakReference);
			base.Dispose(disposing);
		}

		internal void AddInstance(XA2BaseSoundInstance instance)
		{
			base.AddInstance(instance);
		}

		internal void RemoveInstance(XA2BaseSoundInstance instance)
		{
			base.RemoveInstance(instance);
		}

		/// <summary>
		/// Updates TotalSpeed, and SourceVoice sample rates for all instances in this group and all subgroups.
		/// </summary>
		private void UpdateTotalSpeed()
		{ 
			// The parent's TotalSpeed must already be current. Example: speed 2 under a parent
			// TotalSpeed of 0.5 gives 1. Recursion runs top-down, so each subgroup reads this
			// group's new value.
			TotalSpeed = Speed;
			if (ParentGroup != null)
			{
				TotalSpeed *= ((XA2AudioGroup)ParentGroup).TotalSpeed;
			}
			foreach (XA2BaseSoundInstance instance in Instances)
			{ 
				instance.UpdateVoiceSpeed(updatePlaying: true);
			}
			foreach (XA2AudioGroup group in SubGroups)
			{
				group.UpdateTotalSpeed();
			}
		}
	}
}
