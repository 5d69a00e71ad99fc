/*
 * Keeps a tree of audio groups: constructing a group with a parent appends it to the parent's
 * sub-group list, and disposing it removes it again. Subclasses supply volume, speed and filter,
 * and they register playing instances through AddInstance and RemoveInstance.
 */
using System;
using System.Collections.Generic;

namespace Halfling.Audio
{
	/// <summary>
	/// A named group of sound instances and sub-groups that share volume, speed and filter.
	/// </summary>
	public abstract class AudioGroup : IDisposable
	{
		private readonly List<AudioGroup> _subGroups = new List<AudioGroup>();
		private readonly List<SoundInstance> _instances = new List<SoundInstance>();

		public string Name { get; }
		public AudioGroup ParentGroup { get; }
		public IReadOnlyList<AudioGroup> SubGroups => _subGroups;
		public IReadOnlyList<SoundInstance> Instances => _instances;

		public abstract float Volume { get; set; }
		public abstract float Speed { get; set; }
		public abstract FilterParams? Filter { get; set; }

		protected AudioGroup(string name, AudioGroup parent)
		{
			Name = name;
			ParentGroup = parent;
			// A null parent makes a root group, such as a manager's default group.
			parent?._subGroups.Add(this);
		}

		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Removing a group that is no longer listed is a no-op, so a second Dispose
				// changes nothing.
				ParentGroup?._subGroups.Remove(this);
			}
		}

		protected void AddInstance(SoundInstance instance)
		{
			_instances.Add(instance);
		}

		protected void RemoveInstance(SoundInstance instance)
		{
			_instances.Remove(instance);
		}
	}
}
