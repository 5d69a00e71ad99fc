// Stands in for the shader reflection of the Windows-only SharpDX.D3DCompiler assembly: it reads the HLSL text the
// stand-in bytecode carries: cbuffer variables (loose uniforms go to $Globals) at HLSL packing offsets, Texture and
// SamplerState bindings (register(tN)/(sN)/(bN) or the lowest free slot in declaration order), and the entry point's
// input and output semantics, one register each in declaration order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SharpDX.Direct3D;

namespace SharpDX.D3DCompiler
{
	/// <summary>
	/// Only constant buffers, textures and samplers are listed here; the library's enum also holds
	/// texture buffers, unordered-access views and other kinds, so this stub never reports those.
	/// </summary>
	public enum ShaderInputType { ConstantBuffer = 0, Texture = 2, Sampler = 3 }
	public enum ShaderVariableClass { Scalar = 0, Vector = 1, MatrixRows = 2, MatrixColumns = 3, Object = 4, Struct = 5 }
	public enum ShaderVariableType { Void = 0, Bool = 1, Int = 2, Float = 3, UInt = 19, Double = 39 }
	public enum SystemValueType { Undefined = 0, Position = 1, ClipDistance = 2, CullDistance = 3, VertexID = 6, PrimitiveID = 7, InstanceID = 8, IsFrontFace = 9, Target = 64, Depth = 65, Coverage = 66 }
	public enum RegisterComponentType { Unknown = 0, UInt32 = 1, SInt32 = 2, Float32 = 3 }

	public struct ShaderDescription { public int ConstantBuffers, BoundResources, InputParameters, OutputParameters; }
	public struct ConstantBufferDescription { public string Name; public int VariableCount, Size; }
	public struct ShaderVariableDescription { public string Name; public int StartOffset, Size; }
	public struct ShaderTypeDescription { public ShaderVariableClass Class; public ShaderVariableType Type; public int RowCount, ColumnCount, ElementCount; }
	public struct InputBindingDescription { public string Name; public ShaderInputType Type; public int BindPoint, BindCount; public ShaderResourceViewDimension Dimension; }
	/// <summary>
	/// Unlike the library's parameter description, this one has no usage masks or minimum
	/// precision, and Stream stays 0 because nothing here sets it.
	/// </summary>
	public struct ShaderParameterDescription
	{
		public string SemanticName;
		public int SemanticIndex, Register;
		public SystemValueType SystemValueType;
		public RegisterComponentType ComponentType;
		public int Stream;
	}

	public class ShaderReflection : ComObject
	{
		// modifiers, type, name, array length, ": semantic / register(..) / packoffset(..)"
		private static readonly Regex Decl = new Regex(@"^\s*((?:\w+\s+)*?)(\w+(?:\s*<[^>]*>)?)\s+(\w+)\s*(?:\[\s*(\d+)\s*\])?\s*(?::\s*(\w+\s*(?:\([^)]*\))?))?\s*(?:=[\s\S]*)?$");
		private readonly Dictionary<string, List<Match>> _structs = new Dictionary<string, List<Match>>();
		private readonly List<(ConstantBufferDescription Description, List<(ShaderVariableDescription, ShaderTypeDescription)> Variables)> _buffers =
			new List<(ConstantBufferDescription, List<(ShaderVariableDescription, ShaderTypeDescription)>)>();
		private readonly List<InputBindingDescription> _bindings = new List<InputBindingDescription>();
		private readonly List<ShaderParameterDescription> _inputs = new List<ShaderParameterDescription>();
		private readonly List<ShaderParameterDescription> _outputs = new List<ShaderParameterDescription>();
		private readonly bool _rowMajor;

		public ShaderDescription Description => new ShaderDescription
		{
			ConstantBuffers = _buffers.Count, BoundResources = _bindings.Count, InputParameters = _inputs.Count, OutputParameters = _outputs.Count
		};

		public ShaderReflection(byte[] shaderBytecode)
		{
			var parts = ShaderBytecode.Parse(shaderBytecode);
			_rowMajor = Regex.IsMatch(parts[2], @"#pragma\s+pack_matrix\s*\(\s*row_major");
			var text = Regex.Replace(parts[2], @"^\s*#.*$", "", RegexOptions.Multiline);

			// top-level items: "head { body }" or "declaration;"
			var items = new List<(string Head, string Body)>();
			for (int i = 0, depth = 0, start = 0, open = 0; i < text.Length; i++)
			{
				if (text[i] == '{' && depth++ == 0)
					open = i;
				else if (text[i] == '}' && --depth == 0)
					items.Add((text.Substring(start, open - start), text.Substring(open + 1, i - open - 1)));
				else if (text[i] == ';' && depth == 0)
					items.Add((text.Substring(start, i - start), null));
				if (depth == 0 && (text[i] == '}' || text[i] == ';'))
					start = i + 1;
			}

			var globals = new List<Match>();
			var buffers = new List<(string Name, int Register, List<Match> Body)> { ("$Globals", -1, globals) };
			var resources = new List<(string Name, int Register, int Count, ShaderInputType Type, ShaderResourceViewDimension Dimension)>();
			foreach (var (head, body) in items)
			{
				Match m;
				if (body != null && (m = Regex.Match(head, @"^\s*struct\s+(\w+)\s*$")).Success)
					_structs[m.Groups[1].Value] = Decls(body);
				else if (body != null && (m = Regex.Match(head, @"^\s*cbuffer\s+(\w+)\s*(?::\s*register\s*\(\s*b(\d+)\s*\))?\s*$")).Success)
					buffers.Add((m.Groups[1].Value, m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : -1, Decls(body)));
				else if (body != null && (m = Regex.Match(head, @"(\w+)\s+" + Regex.Escape(parts[1]) + @"\s*\(([^)]*)\)\s*(?::\s*(\w+))?\s*$")).Success)
					ReadSignature(m);
				else if (body == null && (m = Decl.Match(head)).Success && !m.Groups[1].Value.Contains("static"))
				{
					var type = Regex.Replace(m.Groups[2].Value, @"\s*<.*", "");
					int register = Register(m.Groups[5].Value, "ts"), count = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : 1;
					if (type.StartsWith("Texture"))
						resources.Add((m.Groups[3].Value, register, count, ShaderInputType.Texture, Enum.TryParse(type, out ShaderResourceViewDimension dimension) ? dimension : 0));
					else if (type.StartsWith("Sampler") || type == "sampler")
						resources.Add((m.Groups[3].Value, register, count, ShaderInputType.Sampler, 0));
					else
						globals.Add(m);
				}
			}
			if (globals.Count == 0)
				buffers.RemoveAt(0);

			var bufferSlots = Slots(buffers.Select(b => (b.Register, 1)).ToList());
			foreach (var (buffer, slot) in buffers.Zip(bufferSlots, (b, s) => (b, s)).OrderBy(p => p.s))
			{
				var variables = new List<(ShaderVariableDescription, ShaderTypeDescription)>();
				int offset = 0;
				foreach (var decl in buffer.Body)
				{
					if (Place(decl, ref offset, out var start, out var size, out var type))
						variables.Add((new ShaderVariableDescription { Name = decl.Groups[3].Value, StartOffset = start, Size = size }, type));
				}
				_buffers.Add((new ConstantBufferDescription { Name = buffer.Name, VariableCount = variables.Count, Size = (offset + 15) / 16 * 16 }, variables));
				_bindings.Add(new InputBindingDescription { Name = buffer.Name, Type = ShaderInputType.ConstantBuffer, BindPoint = slot, BindCount = 1 });
			}
			// Every declared texture and sampler gets a binding here, whether the entry point
			// reads it or not, whereas the HLSL compiler leaves resources the shader never uses
			// out of the reflected bindings.
			foreach (var kind in new[] { ShaderInputType.Texture, ShaderInputType.Sampler })
			{
				var ofKind = resources.Where(r => r.Type == kind).ToList();
				var slots = Slots(ofKind.Select(r => (r.Register, r.Count)).ToList());
				_bindings.InsertRange(0, ofKind.Select((r, i) => new InputBindingDescription { Name = r.Name, Type = kind, BindPoint = slots[i], BindCount = r.Count, Dimension = r.Dimension })
				                                .OrderBy(b => b.BindPoint));
			}
		}

		public ConstantBuffer GetConstantBuffer(int index) => new ConstantBuffer(_buffers[index].Description, _buffers[index].Variables);

		public InputBindingDescription GetResourceBindingDescription(int index) => _bindings[index];

		public InputBindingDescription GetResourceBindingDescription(string name)
		{
			foreach (var binding in _bindings)
			{
				if (binding.Name == name)
					return binding;
			}
			throw Direct3D11.Errors.InvalidArg($"No resource called '{name}' is bound.");
		}

		public ShaderParameterDescription GetInputParameterDescription(int index) => _inputs[index];

		public ShaderParameterDescription GetOutputParameterDescription(int index) => _outputs[index];

		private static List<Match> Decls(string body) => body.Split(';').Select(s => Decl.Match(s)).Where(m => m.Success).ToList();

		private static int Register(string annotation, string kinds)
		{
			var m = Regex.Match(annotation, @"register\s*\(\s*[" + kinds + @"](\d+)");
			return m.Success ? int.Parse(m.Groups[1].Value) : -1;
		}

		// Explicit registers stay; the others take the lowest free run of slots in order.
		private static int[] Slots(List<(int Register, int Count)> wanted)
		{
			var used = new HashSet<int>(wanted.Where(w => w.Register >= 0).SelectMany(w => Enumerable.Range(w.Register, w.Count)));
			return wanted.Select(w =>
			{
				if (w.Register >= 0)
					return w.Register;
				int slot = 0;
				while (Enumerable.Range(slot, w.Count).Any(used.Contains))
					slot++;
				used.UnionWith(Enumerable.Range(slot, w.Count));
				return slot;
			}).ToArray();
		}

		private void ReadSignature(Match function)
		{
			foreach (var p in function.Groups[2].Value.Split(',').Select(s => Decl.Match(s)).Where(m => m.Success))
			{
				var modifiers = p.Groups[1].Value;
				if (Regex.IsMatch(modifiers, @"\buniform\b"))
					continue;
				if (!Regex.IsMatch(modifiers, @"\bout\b"))
					AddParameters(_inputs, p.Groups[2].Value, p.Groups[5].Value);
				if (Regex.IsMatch(modifiers, @"\b(out|inout)\b"))
					AddParameters(_outputs, p.Groups[2].Value, p.Groups[5].Value);
			}
			if (function.Groups[1].Value != "void")
				AddParameters(_outputs, function.Groups[1].Value, function.Groups[3].Value);
		}

		private void AddParameters(List<ShaderParameterDescription> list, string type, string semantic)
		{
			if (_structs.TryGetValue(type, out var members))
			{
				foreach (var member in members)
					AddParameters(list, member.Groups[2].Value, member.Groups[5].Value);
				return;
			}
			var s = Regex.Match(semantic, @"^(.*?)(\d*)$");
			string name = s.Groups[1].Value;
			int index = s.Groups[2].Length > 0 ? int.Parse(s.Groups[2].Value) : 0;
			var systemValue = name.StartsWith("SV_", StringComparison.OrdinalIgnoreCase) && Enum.TryParse(name.Substring(3), true, out SystemValueType sv) ? sv : SystemValueType.Undefined;
			list.Add(new ShaderParameterDescription
			{
				SemanticName = name,
				SemanticIndex = index,
				Register = systemValue == SystemValueType.Target ? index : list.Count,
				SystemValueType = systemValue,
				ComponentType = Regex.IsMatch(type, @"^(uint|dword|bool)") ? RegisterComponentType.UInt32
				              : type.StartsWith("int") ? RegisterComponentType.SInt32 : RegisterComponentType.Float32
			});
		}

		// HLSL packing: 16-byte registers that a variable does not straddle; matrices, structs and arrays start a
		// register and each array element takes whole registers but the last.
		private bool Place(Match decl, ref int offset, out int start, out int size, out ShaderTypeDescription type)
		{
			start = size = 0;
			if (!TryGetType(decl.Groups[2].Value, decl.Groups[1].Value, out type, out var elementSize))
				return false;
			int count = decl.Groups[4].Success ? int.Parse(decl.Groups[4].Value) : 0;
			type.ElementCount = count;
			size = count > 0 ? (count - 1) * ((elementSize + 15) / 16 * 16) + elementSize : elementSize;
			var pack = Regex.Match(decl.Groups[5].Value, @"packoffset\s*\(\s*c(\d+)(?:\.([xyzw]))?");
			if (pack.Success)
				start = int.Parse(pack.Groups[1].Value) * 16 + (pack.Groups[2].Success ? "xyzw".IndexOf(pack.Groups[2].Value[0]) * 4 : 0);
			else
				start = count > 0 || type.Class >= ShaderVariableClass.MatrixRows || offset % 16 + size > 16 ? (offset + 15) / 16 * 16 : offset;
			offset = Math.Max(offset, start + size);
			return true;
		}

		private bool TryGetType(string typeName, string modifiers, out ShaderTypeDescription type, out int size)
		{
			typeName = typeName == "matrix" ? "float4x4" : typeName == "vector" ? "float4" : typeName;
			type = new ShaderTypeDescription { RowCount = 1, ColumnCount = 1 };
			size = 0;
			if (_structs.TryGetValue(typeName, out var members))
			{
				int offset = 0;
				foreach (var member in members)
					Place(member, ref offset, out _, out _, out _);
				type.Class = ShaderVariableClass.Struct;
				size = offset;
				return true;
			}
			var m = Regex.Match(typeName, @"^(bool|int|uint|dword|float|half|double|min16float|min10float|min16int|min12int|min16uint)([1-4])?(?:x([1-4]))?$");
			if (!m.Success)
				return false;
			var scalar = m.Groups[1].Value;
			type.Type = scalar == "bool" ? ShaderVariableType.Bool : scalar.EndsWith("uint") || scalar == "dword" ? ShaderVariableType.UInt
			          : scalar.EndsWith("int") ? ShaderVariableType.Int : scalar == "double" ? ShaderVariableType.Double : ShaderVariableType.Float;
			int component = scalar == "double" ? 8 : 4;
			if (m.Groups[3].Success)
			{
				type.RowCount = int.Parse(m.Groups[2].Value);
				type.ColumnCount = int.Parse(m.Groups[3].Value);
				bool rowMajor = modifiers.Contains("row_major") || _rowMajor && !modifiers.Contains("column_major");
				type.Class = rowMajor ? ShaderVariableClass.MatrixRows : ShaderVariableClass.MatrixColumns;
				size = rowMajor ? 16 * (type.RowCount - 1) + component * type.ColumnCount : 16 * (type.ColumnCount - 1) + component * type.RowCount;
			}
			else
			{
				type.ColumnCount = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 1;
				type.Class = m.Groups[2].Success ? ShaderVariableClass.Vector : ShaderVariableClass.Scalar;
				size = component * type.ColumnCount;
			}
			return true;
		}
	}

	public class ConstantBuffer : ComObject
	{
		private readonly List<(ShaderVariableDescription Description, ShaderTypeDescription Type)> _variables;

		public ConstantBufferDescription Description { get; }

		internal ConstantBuffer(ConstantBufferDescription description, List<(ShaderVariableDescription, ShaderTypeDescription)> variables)
		{
			Description = description;
			_variables = variables;
		}

		public ShaderReflectionVariable GetVariable(int index) => new ShaderReflectionVariable(_variables[index].Description, _variables[index].Type);
	}

	public class ShaderReflectionVariable : ComObject
	{
		private readonly ShaderTypeDescription _type;

		public ShaderVariableDescription Description { get; }

		internal ShaderReflectionVariable(ShaderVariableDescription description, ShaderTypeDescription type)
		{
			Description = description;
			_type = type;
		}

		public ShaderReflectionType GetVariableType() => new ShaderReflectionType(_type);
	}

	public class ShaderReflectionType : ComObject
	{
		public ShaderTypeDescription Description { get; }

		internal ShaderReflectionType(ShaderTypeDescription description)
		{
			Description = description;
		}
	}
}
