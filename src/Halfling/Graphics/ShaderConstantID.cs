using System;
using System.Collections.Generic;

namespace Halfling.Graphics
{
	/// <summary>
	/// A number standing for a shader constant's name and type, the same in every shader.
	/// </summary>
	public readonly struct ShaderConstantID : IEquatable<ShaderConstantID>
	{
		private static readonly Dictionary<(string, ShaderConstantType), int> _ids = new Dictionary<(string, ShaderConstantType), int>();

		private readonly int _id;

		private ShaderConstantID(int id)
		{
			_id = id;
		}

		/// <summary>
		/// Gives the ID of a name and type, making one the first time they are asked for.
		/// </summary>
		public static ShaderConstantID Allocate(string name, ShaderConstantType type)
		{
			lock (_ids)
			{
				if (!_ids.TryGetValue((name, type), out int id))
				{
					id = _ids.Count;
					_ids.Add((name, type), id);
				}
				return new ShaderConstantID(id);
			}
		}

		public bool Equals(ShaderConstantID other) => _id == other._id;
		public override bool Equals(object? obj) => obj is ShaderConstantID other && Equals(other);
		public override int GetHashCode() => _id;
	}
}
