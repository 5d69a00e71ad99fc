// Stands in for the compiler of the Windows-only SharpDX.D3DCompiler assembly (d3dcompiler_47.dll). Nothing here
// compiles HLSL: "compiling" preprocesses the text (#include, #define, #undef, #if/#ifdef/#ifndef/#elif/#else/#endif),
// checks that the entry point is defined and yields bytecode carrying the profile, the entry point and that text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SharpDX.Direct3D;

namespace SharpDX.D3DCompiler
{
	[Flags] public enum ShaderFlags { None = 0, OptimizationLevel3 = 0x8000 }
	[Flags] public enum EffectFlags { None = 0 }
	public enum IncludeType { Local = 0, System = 1 }

	public interface Include : ICallbackable
	{
		Stream Open(IncludeType type, string fileName, Stream parentStream);
		void Close(Stream stream);
	}

	public class CompilationResult : CompilationResultBase<ShaderBytecode>
	{
		public CompilationResult(ShaderBytecode bytecode, Result resultCode, string message) : base(bytecode, resultCode, message)
		{
		}
	}

	public class ShaderBytecode : DisposeBase
	{
		private const string Magic = "HLSL stand-in bytecode\n";
		private static readonly Dictionary<string, int> Precedence = new Dictionary<string, int>
		{
			["||"] = 1, ["&&"] = 2, ["=="] = 3, ["!="] = 3, ["<"] = 4, [">"] = 4, ["<="] = 4, [">="] = 4, ["+"] = 5, ["-"] = 5, ["*"] = 6, ["/"] = 6, ["%"] = 6
		};

		public byte[] Data { get; }

		public ShaderBytecode(byte[] buffer)
		{
			Data = buffer;
		}

		public static implicit operator byte[](ShaderBytecode bytecode) => bytecode?.Data;

		/// <summary>
		/// Empty in this stub, whereas SharpDX's ShaderBytecode frees the bytecode's native memory
		/// on dispose.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
		}

		/// <summary>
		/// This stub ignores shaderFlags and effectFlags, which D3DCompile acts on. Failures come
		/// back as a Result.Fail result carrying the messages, where SharpDX by default throws a
		/// CompilationException.
		/// </summary>
		public static CompilationResult Compile(byte[] shaderSource, string entryPoint, string profile, ShaderFlags shaderFlags = ShaderFlags.None,
		                                        EffectFlags effectFlags = EffectFlags.None, ShaderMacro[] defines = null, Include include = null, string sourceFileName = "unknown")
		{
			return Compile(Encoding.UTF8.GetString(shaderSource), entryPoint, profile, defines, include, sourceFileName, null);
		}

		// Without an include handler, #include "x" is looked up in the file's folder (Compile then has no #include).
		public static CompilationResult CompileFromFile(string fileName, string entryPoint, string profile, ShaderFlags shaderFlags = ShaderFlags.None,
		                                                EffectFlags effectFlags = EffectFlags.None, ShaderMacro[] defines = null, Include include = null)
		{
			return Compile(File.ReadAllText(fileName), entryPoint, profile, defines, include, fileName, Path.GetDirectoryName(Path.GetFullPath(fileName)));
		}

		private static CompilationResult Compile(string source, string entryPoint, string profile, ShaderMacro[] defines, Include include, string sourceName, string folder)
		{
			var macros = new Dictionary<string, string>();
			foreach (var define in defines ?? new ShaderMacro[0])
				macros[define.Name] = define.Definition ?? "1";
			var errors = new List<string>();
			var text = Preprocess(source, sourceName, macros, include, folder, null, errors);
			if (errors.Count == 0 && !Regex.IsMatch(text, $@"\b{Regex.Escape(entryPoint)}\s*\([^)]*\)\s*(:\s*\w+\s*)?\{{"))
				errors.Add($"{sourceName}: error X3501: '{entryPoint}': entrypoint not found");
			if (errors.Count > 0)
				return new CompilationResult(null, Result.Fail, string.Join("\n", errors));
			return new CompilationResult(new ShaderBytecode(Encoding.UTF8.GetBytes(Magic + profile + "\n" + entryPoint + "\n" + text)), Result.Ok, null);
		}

		// The profile, entry point and HLSL text the bytecode carries.
		internal static string[] Parse(byte[] bytecode)
		{
			var text = bytecode == null ? "" : Encoding.UTF8.GetString(bytecode);
			if (!text.StartsWith(Magic))
				throw Direct3D11.Errors.InvalidArg("Not shader bytecode.");
			return text.Substring(Magic.Length).Split(new[] { '\n' }, 3);
		}

		internal static string EntryPointOf(byte[] bytecode, string profilePrefix)
		{
			var parts = Parse(bytecode);
			if (!parts[0].StartsWith(profilePrefix))
				throw Direct3D11.Errors.InvalidArg($"Bytecode of profile {parts[0]} given where {profilePrefix}* is needed.");
			return parts[1];
		}

		private static string Preprocess(string source, string sourceName, Dictionary<string, string> macros, Include include, string folder, Stream parent, List<string> errors)
		{
			source = source.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace("\\\n", "");
			source = Regex.Replace(source, @"//[^\n]*|/\*[\s\S]*?\*/", m => new string('\n', m.Value.Count(c => c == '\n')));
			var output = new StringBuilder();
			var branches = new Stack<(bool Active, bool Taken)>();
			bool On() => branches.All(b => b.Active);
			var lines = source.Split('\n');
			for (int n = 0; n < lines.Length; n++)
			{
				var m = Regex.Match(lines[n], @"^\s*#\s*(\w+)\s*(.*?)\s*$");
				if (!m.Success)
				{
					// Object-like macros replace whole words once, with no rescanning of the
					// replacement. A macro defined as empty leaves its name in the text, whereas
					// the real preprocessor removes it.
					output.Append(On() ? Regex.Replace(lines[n], @"\b[A-Za-z_]\w*\b", w => macros.TryGetValue(w.Value, out var v) && v.Length > 0 ? v : w.Value) : "").Append('\n');
					continue;
				}
				string directive = m.Groups[1].Value, arg = m.Groups[2].Value, where = $"{sourceName}({n + 1})";
				switch (directive)
				{
					case "if":
					case "ifdef":
					case "ifndef":
					case "elif":
						bool taken = directive == "elif" && branches.Pop().Taken;
						bool condition = On() && !taken && (directive == "if" || directive == "elif" ? Evaluate(arg, macros, where, errors) : macros.ContainsKey(arg) == (directive == "ifdef"));
						branches.Push((condition, taken || condition || !On()));
						break;
					case "else":
						branches.Push((!branches.Pop().Taken, true));
						break;
					case "endif":
						branches.Pop();
						break;
					default:
						if (On())
							Directive(directive, arg, where, macros, include, folder, parent, errors, output);
						break;
				}
				output.Append('\n');
			}
			return output.ToString();
		}

		private static void Directive(string directive, string arg, string where, Dictionary<string, string> macros, Include include, string folder, Stream parent, List<string> errors, StringBuilder output)
		{
			// Directives other than these five, such as #line, are ignored here, whereas the real
			// preprocessor acts on #line and rejects unknown directives.
			switch (directive)
			{
				case "define":
					// Only object-like macros are recorded: a function-like #define such as F(x)
					// fails this match and is dropped without an error, unlike the real
					// preprocessor.
					var d = Regex.Match(arg, @"^(\w+)(?:\s+(.*))?$");
					if (d.Success)
						macros[d.Groups[1].Value] = d.Groups[2].Value;
					break;
				case "undef":
					macros.Remove(arg);
					break;
				case "pragma":
					output.Append("#pragma " + arg);
					break;
				case "error":
					errors.Add($"{where}: error X1503: #error {arg}");
					break;
				case "include":
					var name = arg.Trim('"', '<', '>');
					Stream stream = null;
					string text, path = Path.Combine(folder ?? "", name);
					try
					{
						if (include != null)
							text = new StreamReader(stream = include.Open(arg.StartsWith("<") ? IncludeType.System : IncludeType.Local, name, parent)).ReadToEnd();
						else
							text = folder != null ? File.ReadAllText(path) : throw new FileNotFoundException(name);
					}
					catch (Exception)
					{
						errors.Add($"{where}: error X1507: failed to open source file: '{name}'");
						break;
					}
					output.Append(Preprocess(text, name, macros, include, include != null ? folder : Path.GetDirectoryName(path), stream, errors));
					if (stream != null)
						include.Close(stream);
					break;
			}
		}

		private static bool Evaluate(string expression, Dictionary<string, string> macros, string where, List<string> errors)
		{
			expression = Regex.Replace(expression, @"\bdefined\s*(?:\(\s*(\w+)\s*\)|\s+(\w+))", m => macros.ContainsKey(m.Groups[1].Value + m.Groups[2].Value) ? "1" : "0");
			expression = Regex.Replace(expression, @"\b[A-Za-z_]\w*\b", m => macros.TryGetValue(m.Value, out var v) && v.Length > 0 ? v : "0");
			var tokens = Regex.Matches(expression, @"\d+|\|\||&&|[=!<>]=|[-+*/%<>!()]").Cast<Match>().Select(m => m.Value).ToList();
			try
			{
				int i = 0;
				return Evaluate(tokens, ref i, 0) != 0;
			}
			catch (Exception)
			{
				errors.Add($"{where}: error X1517: invalid #if expression: {expression}");
				return false;
			}
		}

		private static long Evaluate(List<string> tokens, ref int i, int minPrecedence)
		{
			var token = tokens[i++];
			long left = token == "(" ? Evaluate(tokens, ref i, 0)
			          : token == "!" ? (Evaluate(tokens, ref i, 7) == 0 ? 1 : 0)
			          : token == "-" ? -Evaluate(tokens, ref i, 7)
			          : long.Parse(token);
			if (token == "(" && tokens[i++] != ")")
				throw new FormatException();
			while (i < tokens.Count && Precedence.TryGetValue(tokens[i], out var precedence) && precedence >= minPrecedence)
			{
				var op = tokens[i++];
				long right = Evaluate(tokens, ref i, precedence + 1);
				left = op switch
				{
					"||" => left != 0 || right != 0 ? 1 : 0, "&&" => left != 0 && right != 0 ? 1 : 0,
					"==" => left == right ? 1 : 0, "!=" => left != right ? 1 : 0,
					"<" => left < right ? 1 : 0, ">" => left > right ? 1 : 0, "<=" => left <= right ? 1 : 0, ">=" => left >= right ? 1 : 0,
					"+" => left + right, "-" => left - right, "*" => left * right, "/" => left / right, _ => left % right
				};
			}
			return left;
		}
	}
}
