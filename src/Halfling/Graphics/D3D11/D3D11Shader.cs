/*
 * Compiles one HLSL source, from a file or from memory, into a vertex stage and a pixel stage that
 * match the device's feature level. It then reads shader reflection to build the constants that
 * callers look up by ID and type. Each cbuffer name gets one dynamic GPU buffer and one
 * 16-byte-aligned CPU copy, shared by both stages when the names match. Buffer constants write
 * into that copy and mark it dirty, and UpdateDirtyBuffers later uploads each dirty copy with a
 * write-discard map. Each Texture2D becomes a texture constant that records, per stage, its
 * texture slot and the slot of its paired "<name>_SS" sampler. Input layouts are built against the
 * vertex bytecode and cached for each primitive combination.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Halfling.Geometry;
using Halfling.IO;
using Halfling.Logging;
using Halfling.Performance;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.Mathematics.Interop;
using Buffer = SharpDX.Direct3D11.Buffer;
using Path = Halfling.IO.Path;

namespace Halfling.Graphics.D3D11 {
    /// <summary>
    /// A Direct3D 11 shader.
    /// </summary>
    internal class D3D11Shader : Shader {
        /// <summary>
        /// Both stages are compiled with the same flags in both constructors.
        /// </summary>
        private const ShaderFlags FLAGS = ShaderFlags.OptimizationLevel3;

        #region Private Fields
        /// <summary>
        /// Owning manager; GetGraphicsManager returns it, and constants receive it in their update
        /// calls.
        /// </summary>
        private readonly D3D11GraphicsManager _gfx;

        // Compiled
        private VertexShader _vertShader;
        /// <summary>
        /// Indexed by the vertex reflection's cbuffer index. Entries are the same Buffer objects
        /// held in _bufferStates, so clearing this array does not release them.
        /// </summary>
        private Buffer[] _vertBufs;
        /// <summary>
        /// Kept after compilation because every InputLayout built in GetInputLayout is created
        /// against this bytecode.
        /// </summary>
        private readonly byte[] _vertBytecode;

        private PixelShader _pixShader;
        private Buffer[] _pixBufs;
        /// <summary>
        /// Set once cleanup has run, so a second Dispose call skips the device releases.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Owns every cbuffer's GPU buffer and CPU copy. GetExistingCBufferState searches it by
        /// name, and both stages share its entries.
        /// </summary>
        private readonly List<CBufferState> _bufferStates = new List<CBufferState>();
        /// <summary>
        /// Holds constants in creation order: vertex cbuffer variables, vertex textures, then pixel
        /// cbuffer variables and pixel textures not already seen.
        /// </summary>
        private readonly List<ShaderConstant> _constants = new List<ShaderConstant>();
        /// <summary>
        /// Key lookup backing GetConstant, TryGetConstant and DefinesConstant. A name paired with
        /// two different types would give two separate entries.
        /// </summary>
        private readonly Dictionary<(ShaderConstantID ID, ShaderConstantType Type), ShaderConstant> _constantsByIdAndType =
            new Dictionary<(ShaderConstantID ID, ShaderConstantType Type), ShaderConstant>();
        /// <summary>
        /// The texture entries of _constants, kept separately for the per-draw unbind, sampler and
        /// dirty-data passes.
        /// </summary>
        private readonly List<D3D11TextureConstant> _textureConstants = new List<D3D11TextureConstant>();

        /// <summary>
        /// Layouts owned by this shader and released in Dispose, looked up with the key type's own
        /// equality.
        /// </summary>
        private readonly Dictionary<MultiPrimitiveInfo, InputLayout> _inputLayouts = new Dictionary<MultiPrimitiveInfo, InputLayout>();
        #endregion

        #region Public Properties
        /// <summary>
        /// A read-only view over _constants, so it shows every constant added later during
        /// construction.
        /// </summary>
        public override IReadOnlyList<ShaderConstant> Constants { get; }
        #endregion

        #region Constructor
        /// <summary>
        /// Load a Direct3D 11 shader from a file.
        /// </summary>
        internal D3D11Shader(D3D11GraphicsManager gfx, AbsolutePath filepath, string vertexEntryPoint, string pixelEntryPoint)
            : base(new CreationParameters(filepath, vertexEntryPoint, pixelEntryPoint)) {
            if (gfx == null) {
                throw new ArgumentNullException(nameof(gfx));
            }
            if (filepath == null) {
                throw new ArgumentNullException(nameof(filepath));
            }
            if (vertexEntryPoint == null) {
                throw new ArgumentNullException(nameof(vertexEntryPoint));
            }
            if (pixelEntryPoint == null) {
                throw new ArgumentNullException(nameof(pixelEntryPoint));
            }

            // Both fields are set before compiling, because ProcessShaderConstants and the Dispose
            // calls on failure use them.
            _gfx = gfx;
            Constants = _constants.AsReadOnly();

            // The feature level picks both the profile and the macros; for example, Level_10_1
            // compiles as "vs_4_1" and "ps_4_1".
            FeatureLevel featureLvl = gfx.Device.FeatureLevel;
            string profileSuffix = GetProfileSuffix(featureLvl);

            // Relative #include names are resolved against the folder that holds the shader file.
            AbsolutePath searchFolder = new AbsolutePath(filepath.Directory);

            // Compile vertex shader:
            ShaderReflection vertSr;
            {
                // Each stage gets its own include handler, which carries that stage's entry point
                // into include error messages and is disposed once compilation ends.
                using (var include = new IncludeHandler(this, vertexEntryPoint, searchFolder)) {
                    CompilationResult vertResult = ShaderBytecode.CompileFromFile(filepath, vertexEntryPoint, "vs_" + profileSuffix, FLAGS, EffectFlags.None, GetShaderMacros("VS_", featureLvl), include);
                    // Any of the three signs counts as failure. Nothing has been created on the
                    // device yet, so the constructor throws without disposing.
                    if (vertResult.HasErrors || vertResult.ResultCode.Failure || vertResult.Bytecode == null) {
                        throw new ShaderCompileException(filepath, vertexEntryPoint, vertResult.Message);
                    }
                    // A message from a successful compile holds warnings, which are logged rather
                    // than thrown.
                    if (!string.IsNullOrEmpty(vertResult.Message)) {
                        Logger.Log($"Output compiling shader '{filepath}' ({vertexEntryPoint}):\n" + vertResult.Message);
                    }
                    _vertShader = new VertexShader(gfx.Device, vertResult.Bytecode, null);

                    // This reflection stays open until VerifyAndReleaseReflections compares it
                    // with the pixel stage's reflection.
                    vertSr = new ShaderReflection(vertResult.Bytecode);
                    ProcessShaderConstants(gfx.Device, vertSr, ref _vertBufs, SubShaderType.Vertex);
                    _vertBytecode = vertResult.Bytecode;
                }
            }

            // Compile pixel shader:
            ShaderReflection pixSr;
            {
                // The pixel stage is compiled only after the vertex stage's constants are
                // registered, so the pixel pass can reuse cbuffers by name.
                using (var include = new IncludeHandler(this, pixelEntryPoint, searchFolder)) {
                    CompilationResult pixResult = ShaderBytecode.CompileFromFile(filepath, pixelEntryPoint, "ps_" + profileSuffix, FLAGS, EffectFlags.None, GetShaderMacros("PS_", featureLvl), include);
                    if (pixResult.HasErrors || pixResult.ResultCode.Failure || pixResult.Bytecode == null) {
                        // The vertex shader and buffers already exist here, so the reflection is
                        // released and the shader is disposed before throwing.
                        vertSr.Dispose();
                        Dispose();
                        throw new ShaderCompileException(filepath, pixelEntryPoint, pixResult.Message);
                    }
                    if (!string.IsNullOrEmpty(pixResult.Message)) {
                        Logger.Log($"Output compiling shader '{filepath}' ({pixelEntryPoint}):\n" + pixResult.Message);
                    }
                    _pixShader = new PixelShader(gfx.Device, pixResult.Bytecode, null);

                    pixSr = new ShaderReflection(pixResult.Bytecode);
                    // A cbuffer whose name was already created by the vertex stage is reused, so
                    // both stages point at one GPU buffer and one set of constants.
                    ProcessShaderConstants(gfx.Device, pixSr, ref _pixBufs, SubShaderType.Pixel);
                }
            }

            // Compares the two stage signatures, then releases both reflections whatever the
            // outcome.
            VerifyAndReleaseReflections(vertSr, pixSr);
        }

        /// <summary>
        /// Load a Direct3D 11 shader from memory.
        /// </summary>
        internal D3D11Shader(D3D11GraphicsManager gfx, byte[] textBytes, string vertexEntryPoint, string pixelEntryPoint)
            : base(new CreationParameters(null, vertexEntryPoint, pixelEntryPoint)) {
            if (gfx == null) {
                throw new ArgumentNullException(nameof(gfx));
            }
            if (textBytes == null) {
                throw new ArgumentNullException(nameof(textBytes));
            }
            if (vertexEntryPoint == null) {
                throw new ArgumentNullException(nameof(vertexEntryPoint));
            }
            if (pixelEntryPoint == null) {
                throw new ArgumentNullException(nameof(pixelEntryPoint));
            }

            _gfx = gfx;
            Constants = _constants.AsReadOnly();

            FeatureLevel featureLvl = gfx.Device.FeatureLevel;
            string profileSuffix = GetProfileSuffix(featureLvl);

            // Compile vertex shader:
            ShaderReflection vertSr;
            {
                // No include handler is passed, and "unknown" is the source name given to the
                // compiler. Unlike the file path, this one does not log compiler warnings.
                CompilationResult vertResult = ShaderBytecode.Compile(textBytes, vertexEntryPoint, "vs_" + profileSuffix, FLAGS, EffectFlags.None, GetShaderMacros("VS_", featureLvl), null, "unknown");
                if (vertResult.HasErrors || vertResult.ResultCode.Failure || vertResult.Bytecode == null) {
                    // This exception carries no file path, because the source came from memory.
                    throw new ShaderCompileException(vertexEntryPoint, vertResult.Message);
                }
                _vertShader = new VertexShader(gfx.Device, vertResult.Bytecode, null);

                vertSr = new ShaderReflection(vertResult.Bytecode);
                ProcessShaderConstants(gfx.Device, vertSr, ref _vertBufs, SubShaderType.Vertex);
                _vertBytecode = vertResult.Bytecode;
            }

            // Compile pixel shader:
            ShaderReflection pixSr;
            {
                // Follows the same steps as the vertex stage; a failure below releases the vertex
                // stage before throwing.
                CompilationResult pixResult = ShaderBytecode.Compile(textBytes, pixelEntryPoint, "ps_" + profileSuffix, FLAGS, EffectFlags.None, GetShaderMacros("PS_", featureLvl), null, "unknown");
                if (pixResult.HasErrors || pixResult.ResultCode.Failure || pixResult.Bytecode == null) {
                    vertSr.Dispose();
                    Dispose();
                    throw new ShaderCompileException(pixelEntryPoint, pixResult.Message);
                }
                _pixShader = new PixelShader(gfx.Device, pixResult.Bytecode, null);

                pixSr = new ShaderReflection(pixResult.Bytecode);
                ProcessShaderConstants(gfx.Device, pixSr, ref _pixBufs, SubShaderType.Pixel);
            }

            VerifyAndReleaseReflections(vertSr, pixSr);
        }
        #endregion

        #region Destructor
        /// <summary>
        /// Runs when the garbage collector collects the object.
        /// </summary>
        ~D3D11Shader() {
            // Passing false means only _disposed is set, so the finalizer thread never touches
            // Direct3D objects.
            Dispose(false);
        }
        #endregion

        #region Disposer
        /// <summary>
        /// Runs when Dispose() is called.
        /// </summary>
        protected override void Dispose(bool disposing) {
            // The base class disposes on every call; only the code below is guarded by _disposed.
            base.Dispose(disposing);
            if (!_disposed) {
                if (disposing) {
                    // Finalization is suppressed here because the finalizer would do nothing
                    // further once this cleanup has run.
                    GC.SuppressFinalize(this);
                    _vertShader?.Dispose();
                    _vertShader = null;
                    // Only the references are dropped here; the loop over _bufferStates releases
                    // the GPU buffers they point to.
                    _vertBufs = null;
                    _pixShader?.Dispose();
                    _pixShader = null;
                    _pixBufs = null;

                    for (int i = 0; i < _bufferStates.Count; i++) {
                        CBufferState bufferState = _bufferStates[i];
                        if (bufferState != null) {
                            // CBufferState.Dispose frees only its CPU copy, so the GPU buffer is
                            // disposed separately.
                            bufferState.Buffer.Dispose();
                            bufferState.Dispose();
                        }
                    }
                    _bufferStates.Clear();

                    // Every cached layout belongs to this shader and is released along with it.
                    foreach (InputLayout il in _inputLayouts.Values) {
                        il.Dispose();
                    }
                    _inputLayouts.Clear();
                }
                _disposed = true;
            }
        }
        #endregion

        #region Public Methods
        public override ShaderConstant GetConstant(ShaderConstantID id, ShaderConstantType type) {
            // Throws KeyNotFoundException when the shader does not define the pair; use
            // TryGetConstant or DefinesConstant for optional constants.
            return _constantsByIdAndType[(id, type)];
        }
        public override bool TryGetConstant(ShaderConstantID id, ShaderConstantType type, out ShaderConstant sc) {
            return _constantsByIdAndType.TryGetValue((id, type), out sc);
        }
        public override bool DefinesConstant(ShaderConstantID id, ShaderConstantType type) {
            return _constantsByIdAndType.ContainsKey((id, type));
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// Binds both stages and their cbuffer arrays from slot 0, in the order reflection listed
        /// the cbuffers. Textures and samplers are bound separately by each texture constant.
        /// </summary>
        internal void BindToContext(DeviceContext dc) {
            dc.VertexShader.Set(_vertShader);
            dc.VertexShader.SetConstantBuffers(0, _vertBufs);
            dc.PixelShader.Set(_pixShader);
            dc.PixelShader.SetConstantBuffers(0, _pixBufs);
        }
        /// <summary>
        /// Uploads each cbuffer whose CPU copy changed since its last upload; constant writes reach
        /// the GPU only through this call.
        /// </summary>
        internal void UpdateDirtyBuffers(DeviceContext dc) {
            for (int i = 0, iLen = _bufferStates.Count; i < iLen; i++) {
                _bufferStates[i].UpdateDirtyState(_gfx, dc);
            }
        }
        /// <summary>
        /// Builds the layout on a cache miss. For example, two primitive types with 2 and 1
        /// elements give three elements, with slots 0, 0 and 1. The loop stops at the first null
        /// primitive.
        /// </summary>
        internal InputLayout GetInputLayout(Device dev, MultiPrimitiveInfo mpi) {
            if (!_inputLayouts.TryGetValue(mpi, out var layout)) { // Layout is not cached - Construct layout.
                var elems = new List<InputElement>();
                for (int i = 0; i < mpi.PrimitiveTypeCount; i++) {
                    var prim = mpi[i];
                    if (prim == null) { break; }
                    for (int j = 0; j < prim.InputElements.Length; j++) {
                        var iElem = prim.InputElements[j];
                        // InputElement is a struct, so setting Slot changes only the copy added to
                        // the list, not the primitive's array.
                        iElem.Slot = i;
                        elems.Add(iElem);
                    }
                }
                layout = new InputLayout(dev, _vertBytecode, elems.ToArray());
                _inputLayouts.Add(mpi, layout);
            }
            return layout;
        }
        /// <summary>
        /// Clears each texture constant's texture and sampler slots and lowers the bind count of
        /// the texture it held.
        /// </summary>
        internal void UnbindTextures(DeviceContext dc) {
            for (int i = 0, iLen = _textureConstants.Count; i < iLen; i++) {
                _textureConstants[i].UnbindTexture(_gfx, dc);
            }
        }
        /// <summary>
        /// Lets each bound texture push its own pending data before drawing.
        /// </summary>
        internal void UpdateDirtyTextureData() {
            for (int i = 0, iLen = _textureConstants.Count; i < iLen; i++) {
                _textureConstants[i].UpdateBoundDirtyData();
            }
        }
        /// <summary>
        /// Rebinds samplers whose bound texture now reports a different sampler state.
        /// </summary>
        internal void UpdateSamplerStates(DeviceContext dc) {
            for (int i = 0, iLen = _textureConstants.Count; i < iLen; i++) {
                _textureConstants[i].UpdateSamplerState(_gfx, dc);
            }
        }
        #endregion

        #region Private Static Methods
        /// <summary>
        /// Translates a feature level into a string that corresponds to a shader profile suffix.
        /// </summary>
        /// <param name="featureLvl">The feature level of the graphics device.</param>
        private static string GetProfileSuffix(FeatureLevel featureLvl) {
            // Levels 9_1 and 9_2 share a profile, as do 11_0 and 11_1. Any other level throws,
            // which stops construction before anything is compiled.
            switch (featureLvl) {
                case FeatureLevel.Level_9_1:
                case FeatureLevel.Level_9_2:
                    return "4_0_level_9_1";
                case FeatureLevel.Level_9_3:
                    return "4_0_level_9_3";
                case FeatureLevel.Level_10_0:
                    return "4_0";
                case FeatureLevel.Level_10_1:
                    return "4_1";
                case FeatureLevel.Level_11_0:
                case FeatureLevel.Level_11_1:
                    return "5_0";
                default:
                    throw new ArgumentOutOfRangeException(nameof(featureLvl), featureLvl, null);
            }
        }
        /// <summary>
        /// For Level_10_0 with prefix "VS_", the result is VS_4_0, then GTE_VS_4_0_level_9_1,
        /// GTE_VS_4_0_level_9_3 and GTE_VS_4_0, then LTE_VS_4_0, LTE_VS_4_1 and LTE_VS_5_0. All
        /// macros are defined without a value.
        /// </summary>
        private static ShaderMacro[] GetShaderMacros(string prefix, FeatureLevel featureLvl) {
            var list = new List<ShaderMacro>();
            if (featureLvl == FeatureLevel.Level_9_1 || featureLvl == FeatureLevel.Level_9_2) {
                list.Add(new ShaderMacro(prefix + "4_0_level_9_1", null));
            } else if (featureLvl == FeatureLevel.Level_9_3) {
                list.Add(new ShaderMacro(prefix + "4_0_level_9_3", null));
            } else if (featureLvl == FeatureLevel.Level_10_0) {
                list.Add(new ShaderMacro(prefix + "4_0", null));
            } else if (featureLvl == FeatureLevel.Level_10_1) {
                list.Add(new ShaderMacro(prefix + "4_1", null));
            } else if (featureLvl == FeatureLevel.Level_11_0 || featureLvl == FeatureLevel.Level_11_1) {
                list.Add(new ShaderMacro(prefix + "5_0", null));
            }

            // Each GTE_ macro is defined when the device level is at or above the level of that
            // profile.
            if (featureLvl >= FeatureLevel.Level_9_1) {
                list.Add(new ShaderMacro("GTE_" + prefix + "4_0_level_9_1", null));
            }
            if (featureLvl >= FeatureLevel.Level_9_3) {
                list.Add(new ShaderMacro("GTE_" + prefix + "4_0_level_9_3", null));
            }
            if (featureLvl >= FeatureLevel.Level_10_0) {
                list.Add(new ShaderMacro("GTE_" + prefix + "4_0", null));
            }
            if (featureLvl >= FeatureLevel.Level_10_1) {
                list.Add(new ShaderMacro("GTE_" + prefix + "4_1", null));
            }
            if (featureLvl >= FeatureLevel.Level_11_0) {
                list.Add(new ShaderMacro("GTE_" + prefix + "5_0", null));
            }

            // Each LTE_ macro is defined when the device level is at or below the highest level
            // using that profile; for example, 4_0_level_9_1 covers levels up to 9_2.
            if (featureLvl <= FeatureLevel.Level_9_2) {
                list.Add(new ShaderMacro("LTE_" + prefix + "4_0_level_9_1", null));
            }
            if (featureLvl <= FeatureLevel.Level_9_3) {
                list.Add(new ShaderMacro("LTE_" + prefix + "4_0_level_9_3", null));
            }
            if (featureLvl <= FeatureLevel.Level_10_0) {
                list.Add(new ShaderMacro("LTE_" + prefix + "4_0", null));
            }
            if (featureLvl <= FeatureLevel.Level_10_1) {
                list.Add(new ShaderMacro("LTE_" + prefix + "4_1", null));
            }
            if (featureLvl <= FeatureLevel.Level_11_1) {
                list.Add(new ShaderMacro("LTE_" + prefix + "5_0", null));
            }

            return list.ToArray();
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Verifies that the two stages fit, disposing the shader when they do not; the reflections are disposed either way.
        /// </summary>
        private void VerifyAndReleaseReflections(ShaderReflection vertSr, ShaderReflection pixSr) {
            try {
                VerifyShaderCompatibility(vertSr, pixSr);
            } catch {
                // A failed check disposes the whole shader before rethrowing, and the finally
                // block still releases both reflections.
                Dispose();
                throw;
            } finally {
                vertSr.Dispose();
                pixSr.Dispose();
            }
        }

        /// <summary>
        /// Stage outputs and inputs must match in count and, index by index, in six fields. For
        /// example, vertex outputs SV_POSITION and TEXCOORD0 against a single pixel input TEXCOORD0
        /// give counts 2 and 1, so it throws.
        /// </summary>
        private void VerifyShaderCompatibility(ShaderReflection vertSr, ShaderReflection pixSr) {
            ShaderDescription vertSrDes = vertSr.Description;
            ShaderDescription pixSrDes = pixSr.Description;

            if (vertSrDes.OutputParameters != pixSrDes.InputParameters) {
                // The reported entry point joins both stages with "/", because the mismatch
                // belongs to the pair.
                throw new ShaderCompileException(CreateParams.FilePath, CreateParams.VertexEntryPoint + "/" + CreateParams.PixelEntryPoint, "Vertex shader output is not compatible with pixel shader input.");
            }

            for (int i = 0; i < vertSrDes.OutputParameters; i++) {
                ShaderParameterDescription vertParamDes = vertSr.GetOutputParameterDescription(i);
                ShaderParameterDescription pixParamDes = pixSr.GetInputParameterDescription(i);

                if (vertParamDes.SemanticName != pixParamDes.SemanticName ||
                    vertParamDes.SemanticIndex != pixParamDes.SemanticIndex ||
                    vertParamDes.Register != pixParamDes.Register ||
                    vertParamDes.SystemValueType != pixParamDes.SystemValueType ||
                    vertParamDes.ComponentType != pixParamDes.ComponentType ||
                    vertParamDes.Stream != pixParamDes.Stream) {
                    throw new ShaderCompileException(CreateParams.FilePath, CreateParams.VertexEntryPoint + "/" + CreateParams.PixelEntryPoint, "Vertex shader output is not compatible with pixel shader input.");
                }
            }
        }

        /// <summary>
        /// Runs once per stage in two passes, cbuffers first and then bound resources. It fills
        /// this stage's buffer array and registers constants into the shared lists and dictionary.
        /// </summary>
        private void ProcessShaderConstants(Device dev, ShaderReflection sr, ref Buffer[] shaderSpecificBufs, SubShaderType subShaderType) {
            ShaderDescription srDes = sr.Description;

            int cBufferCount = srDes.ConstantBuffers;
            // The ref array is replaced with one sized to this stage's cbuffer count; index ci
            // maps to bind slot ci in BindToContext.
            shaderSpecificBufs = new Buffer[cBufferCount];
            for (int ci = 0; ci < cBufferCount; ci++) {
                using (ConstantBuffer cB = sr.GetConstantBuffer(ci)) {
                    ConstantBufferDescription cbdes = cB.Description;
                    // A reused cbuffer already had its variables registered by the earlier stage,
                    // so its variable loop is skipped.
                    var bufferState = GetExistingCBufferState(cbdes.Name);
                    if (bufferState == null) {
                        // Dynamic usage with CPU write access is what allows the write-discard map
                        // in UpdateDirtyState. The size comes from reflection.
                        SharpDX.Direct3D11.Buffer buf = new SharpDX.Direct3D11.Buffer(dev, cbdes.Size, ResourceUsage.Dynamic, BindFlags.ConstantBuffer, CpuAccessFlags.Write, ResourceOptionFlags.None, 0);
                        bufferState = new CBufferState(cbdes.Name, buf);
                        _bufferStates.Add(bufferState);

                        int varCount = cbdes.VariableCount;
                        for (int vi = 0; vi < varCount; vi++) {
                            using (ShaderReflectionVariable v = cB.GetVariable(vi)) {
                                // Variables with no supported constant type still take space in
                                // the buffer but get no constant.
                                ShaderConstantType? scTypeToAdd = GetConstantType(v);
                                if (scTypeToAdd != null) {
                                    ShaderVariableDescription scVarDes = v.Description;
                                    // StartOffset is the variable's byte offset inside the
                                    // cbuffer, and every write to the CPU copy uses it.
                                    var constant = new D3D11BufferConstant(this, scVarDes.Name, scTypeToAdd.Value, bufferState, scVarDes.StartOffset);
                                    _constants.Add(constant);

                                    var constantID = ShaderConstantID.Allocate(scVarDes.Name, scTypeToAdd.Value);
                                    // Add throws when the key already exists, so two different
                                    // cbuffers with a same-named variable of the same type stop
                                    // construction.
                                    _constantsByIdAndType.Add((constantID, scTypeToAdd.Value), constant);
                                }
                            }
                        }
                    }
                    // The slot points at the buffer that is shared or newly created.
                    shaderSpecificBufs[ci] = bufferState.Buffer;
                }
            }

            int boundResources = srDes.BoundResources;
            for (int i = 0; i < boundResources; i++) {
                InputBindingDescription resDes = sr.GetResourceBindingDescription(i);

                // Only Texture2D textures become constants; other resource kinds are skipped, and
                // samplers are found by name below.
                if (resDes.Type == ShaderInputType.Texture && resDes.Dimension == ShaderResourceViewDimension.Texture2D) {
                    ShaderConstantID constantID = ShaderConstantID.Allocate(resDes.Name, ShaderConstantType.Texture);
                    var key = (constantID, ShaderConstantType.Texture);
                    // A texture used by both stages gets one constant, which Configure then fills
                    // in once for each stage.
                    if (!_constantsByIdAndType.TryGetValue(key, out ShaderConstant existingSC)) {
                        existingSC = new D3D11TextureConstant(this, resDes.Name, ShaderConstantType.Texture);
                        _constants.Add(existingSC);
                        _constantsByIdAndType.Add(key, existingSC);
                        _textureConstants.Add((D3D11TextureConstant)existingSC);
                    }

                    int sampBindPoint;
                    // Each texture needs a sampler named after it; for example, a texture
                    // "Diffuse" needs "Diffuse_SS".
                    string samplerName = resDes.Name + "_SS";
                    try {
                        InputBindingDescription samResDes = sr.GetResourceBindingDescription(samplerName);
                        if (samResDes.Type != ShaderInputType.Sampler) {
                            throw new ShaderCompileException(CreateParams.FilePath, "Expected the shader resource called '" + samplerName + "' to be a SampleState.");
                        }
                        sampBindPoint = samResDes.BindPoint;
                    } catch (SharpDXException sdxEx) when (sdxEx.ResultCode == Result.InvalidArg) {
                        throw new ShaderCompileException(CreateParams.FilePath, "Expected to find a SamplerState called '" + samplerName + "' that corresponds to Texture2D '" + resDes.Name + "'.");
                    }

                    ((D3D11TextureConstant)existingSC).Configure(subShaderType, resDes.BindPoint, sampBindPoint);
                }
            }
        }

        /// <summary>
        /// The constant type of a cbuffer variable, or null when it has none; a float4 whose name ends in "Color" is a colour.
        /// </summary>
        private static ShaderConstantType? GetConstantType(ShaderReflectionVariable v) {
            using (ShaderReflectionType t = v.GetVariableType()) {
                ShaderTypeDescription d = t.Description;
                // Arrays of any type are excluded.
                if (d.ElementCount > 0) {
                    return null;
                }
                // Examples: a scalar int maps to Int, a float3 to Vector3D, a float4 "tintColor"
                // to Color, and a float4x4 to Matrix. A float3x3 or a double maps to null.
                if (d.Class == ShaderVariableClass.Scalar) {
                    switch (d.Type) {
                        case ShaderVariableType.Bool: return ShaderConstantType.Bool;
                        case ShaderVariableType.Int: return ShaderConstantType.Int;
                        case ShaderVariableType.Float: return ShaderConstantType.Float;
                    }
                } else if (d.Class == ShaderVariableClass.Vector && d.Type == ShaderVariableType.Float) {
                    switch (d.ColumnCount) {
                        case 2: return ShaderConstantType.Vector2D;
                        case 3: return ShaderConstantType.Vector3D;
                        // The "Color" suffix match ignores case, so "TINTCOLOR" is also treated as
                        // a colour.
                        case 4: return v.Description.Name.EndsWith("Color", StringComparison.OrdinalIgnoreCase) ? ShaderConstantType.Color : ShaderConstantType.Vector4D;
                    }
                } else if ((d.Class == ShaderVariableClass.MatrixColumns || d.Class == ShaderVariableClass.MatrixRows) && d.Type == ShaderVariableType.Float
                        && d.RowCount == 4 && d.ColumnCount == 4) {
                    return ShaderConstantType.Matrix;
                }
                return null;
            }
        }

        /// <summary>
        /// Linear search with ordinal string equality; it returns null when no cbuffer has the name
        /// yet.
        /// </summary>
        private CBufferState GetExistingCBufferState(string name) {
            for (int i = 0; i < _bufferStates.Count; i++) {
                var bufState = _bufferStates[i];
                if (bufState.Name == name) {
                    return bufState;
                }
            }
            return null;
        }

        protected override GraphicsManager GetGraphicsManager() {
            return _gfx;
        }
        #endregion

        #region Sub Types
        /// <summary>
        /// Pairs one GPU cbuffer with a CPU-side copy that constants write into. IsDirty records
        /// whether the copy changed since the last upload.
        /// </summary>
        public class CBufferState : IDisposable {
            private IntPtr _data;
            private IntPtr _deallocPtr;
            private readonly int _bytes;

            public string Name { get; }
            public Buffer Buffer { get; }
            public IntPtr Data => _data;
            public bool IsDirty { get; set; }

            public CBufferState(string name, Buffer buffer) {
                Name = name;
                Buffer = buffer;

                _bytes = buffer.Description.SizeInBytes;
                // The copy is as large as the GPU buffer and aligned to 16 bytes. _deallocPtr is
                // the separate pointer that is passed back for freeing.
                MemoryTools.AllocAligned(_bytes, 16, out _data, out _deallocPtr);
            }

            /// <summary>
            /// Frees only the CPU copy and zeroes both pointers; the shader disposes the GPU buffer
            /// itself.
            /// </summary>
            public void Dispose() {
                MemoryTools.DeallocAligned(_deallocPtr);
                _data = IntPtr.Zero;
                _deallocPtr = IntPtr.Zero;
            }

            /// <summary>
            /// Copies the whole buffer, not just the changed bytes, because a write-discard map
            /// returns memory whose earlier contents are not kept.
            /// </summary>
            public unsafe void UpdateDirtyState(D3D11GraphicsManager gfx, DeviceContext dc) {
                if (IsDirty) {
                    void* mapped = (void*)dc.MapSubresource(Buffer, 0, MapMode.WriteDiscard, MapFlags.None).DataPointer;
                    Unsafe.CopyBlock(mapped, (void*)_data, (uint)_bytes);
                    dc.UnmapSubresource(Buffer, 0);
                    // The flag is cleared only after the data has been unmapped, so a failed map
                    // leaves the buffer marked for the next pass.
                    IsDirty = false;
                }
            }
        }
        /// <summary>
        /// Writes one variable into its cbuffer's CPU copy at the reflected byte offset and marks
        /// the copy dirty. For example, a float at offset 16 fills bytes 16 to 19, which reach the
        /// GPU at the next UpdateDirtyBuffers call.
        /// </summary>
        public class D3D11BufferConstant : ShaderConstant {
            private readonly CBufferState _bufState;
            private readonly int _bufOffset;

            public D3D11BufferConstant(D3D11Shader shader, string name, ShaderConstantType type, CBufferState bufState, int bufOffset)
                : base(shader, name, type) {
                _bufState = bufState;
                _bufOffset = bufOffset;
            }
            public unsafe void Update(D3D11GraphicsManager gfx, RawBool value) {
                *(RawBool*)(_bufState.Data + _bufOffset) = value;
                _bufState.IsDirty = true;
            }
            public unsafe void Update(D3D11GraphicsManager gfx, int value) {
                *(int*)(_bufState.Data + _bufOffset) = value;
                _bufState.IsDirty = true;
            }
            public unsafe void Update(D3D11GraphicsManager gfx, float value) {
                *(float*)(_bufState.Data + _bufOffset) = value;
                _bufState.IsDirty = true;
            }
            public unsafe void Update(D3D11GraphicsManager gfx, Vector2D value) {
                *(Vector2D*)(_bufState.Data + _bufOffset) = value;
                _bufState.IsDirty = true;
            }
            public unsafe void Update(D3D11GraphicsManager gfx, Vector3D value) {
                *(Vector3D*)(_bufState.Data + _bufOffset) = value;
                _bufState.IsDirty = true;
            }
            public unsafe void Update(D3D11GraphicsManager gfx, Vector4D value) {
                *(Vector4D*)(_bufState.Data + _bufOffset) = value;
                _bufState.IsDirty = true;
            }
            public unsafe void Update(D3D11GraphicsManager gfx, Color value) {
                *(Color*)(_bufState.Data + _bufOffset) = value;
                _bufState.IsDirty = true;
            }
            /// <summary>
            /// The matrix is copied by value from the pointer, which needs to be valid only during
            /// the call.
            /// </summary>
            public unsafe void Update(D3D11GraphicsManager gfx, Matrix* value) {
                *(Matrix*)(_bufState.Data + _bufOffset) = *value;
                _bufState.IsDirty = true;
            }
        }
        /// <summary>
        /// Tracks one Texture2D across both stages. Each stage's texture slot and sampler slot
        /// apply only when that stage's flag is set.
        /// </summary>
        public class D3D11TextureConstant : ShaderConstant {
            private bool _hasVert;
            private int _vertTexSlot;
            private int _vertSamplerSlot;
            private bool _hasPix;
            private int _pixTexSlot;
            private int _pixSamplerSlot;
            /// <summary>
            /// The texture whose bind count this constant currently holds one increment of.
            /// </summary>
            private ID3D11Texture _boundTexture;
            private SamplerState _boundSampler;

            public D3D11TextureConstant(D3D11Shader shader, string name, ShaderConstantType type)
                : base(shader, name, type) {
            }

            public void Configure(SubShaderType subShaderType, int texSlot, int samplerSlot) {
                switch (subShaderType) {
                    case SubShaderType.Vertex:
                        _hasVert = true;
                        _vertTexSlot = texSlot;
                        _vertSamplerSlot = samplerSlot;
                        break;
                    case SubShaderType.Pixel:
                        _hasPix = true;
                        _pixTexSlot = texSlot;
                        _pixSamplerSlot = samplerSlot;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(subShaderType), subShaderType, null);
                }
            }

            /// <summary>
            /// Returns the bind-count increment and clears the slots in each configured stage. The
            /// texture and the sampler are cleared independently.
            /// </summary>
            public void UnbindTexture(D3D11GraphicsManager gfx, DeviceContext dc) {
                if (_boundTexture != null) {
                    _boundTexture.DecrementBindCount();
                    _boundTexture = null;
                    if (_hasVert) {
                        dc.VertexShader.SetShaderResource(_vertTexSlot, null);
                    }
                    if (_hasPix) {
                        dc.PixelShader.SetShaderResource(_pixTexSlot, null);
                    }
                }
                if (_boundSampler != null) {
                    _boundSampler = null;
                    if (_hasVert) {
                        dc.VertexShader.SetSampler(_vertSamplerSlot, null);
                    }
                    if (_hasPix) {
                        dc.PixelShader.SetSampler(_pixSamplerSlot, null);
                    }
                }
            }
            public void UpdateTexture(D3D11GraphicsManager gfx, DeviceContext dc, ID3D11Texture tex) {
                // Rebinding the same texture does nothing, not even a sampler refresh. A different
                // texture moves the bind count, sets both stages' views, and then refreshes the
                // sampler.
                if (_boundTexture != tex) {
                    _boundTexture?.DecrementBindCount();
                    _boundTexture = tex;
                    tex.IncrementBindCount();

                    if (_hasVert) {
                        dc.VertexShader.SetShaderResource(_vertTexSlot, tex.ResourceView);
                    }
                    if (_hasPix) {
                        dc.PixelShader.SetShaderResource(_pixTexSlot, tex.ResourceView);
                    }

                    UpdateSamplerState(gfx, dc);
                }
            }
            /// <summary>
            /// The bound texture may report a different sampler without being rebound, so this
            /// compares and sets the sampler only when it changes. No texture gives a null sampler.
            /// </summary>
            public void UpdateSamplerState(D3D11GraphicsManager gfx, DeviceContext dc) {
                SamplerState sampler = _boundTexture?.GetSamplerState();
                if (_boundSampler != sampler) {
                    _boundSampler = sampler;
                    if (_hasVert) {
                        dc.VertexShader.SetSampler(_vertSamplerSlot, sampler);
                    }
                    if (_hasPix) {
                        dc.PixelShader.SetSampler(_pixSamplerSlot, sampler);
                    }
                }
            }

            /// <summary>
            /// Does nothing when no texture is bound.
            /// </summary>
            public void UpdateBoundDirtyData() {
                _boundTexture?.UpdateDirtyData();
            }
        }

        public enum SubShaderType {
            Vertex,
            Pixel
        }
        /// <summary>
        /// Include callback for the compiler; ICallbackable requires the Shadow property, which is
        /// released when the handler is disposed.
        /// </summary>
        private class IncludeHandler : Include, ICallbackable {
            private readonly D3D11Shader _shader;
            private readonly string _entryPoint;
            private readonly AbsolutePath _basePath;

            public IDisposable Shadow { get; set; }
            public IncludeHandler(D3D11Shader shader, string entryPoint, AbsolutePath basePath) {
                _shader = shader;
                _entryPoint = entryPoint;
                _basePath = basePath;
            }

            /// <summary>
            /// A local include that is rooted or written with an explicit current-directory prefix
            /// opens as given. Any other name, such as common.hlsli, opens from the shader file's
            /// folder.
            /// </summary>
            public Stream Open(IncludeType type, string fileName, Stream parentStream) {
                switch (type) {
                    case IncludeType.Local:
                        Path path = new Path(fileName);
                        if (path.IsRooted || path.IsExplicitCurrentDirectory) {
                            return new FileStream(path, FileMode.Open, FileAccess.Read);
                        } else {
                            return new FileStream(_basePath / path, FileMode.Open, FileAccess.Read);
                        }
                    case IncludeType.System:
                        // System includes are rejected with this stage's entry point in the
                        // message.
                        throw new ShaderCompileException(_shader.CreateParams.FilePath, _entryPoint, "Cannot #include files in the system folder.");
                    default:
                        throw new ArgumentOutOfRangeException(nameof(type), type, null);
                }
            }
            /// <summary>
            /// The compiler returns each stream it opened here, and closing it releases the file.
            /// </summary>
            public void Close(Stream stream) {
                stream.Close();
            }

            public void Dispose() {
                Shadow?.Dispose();
            }
        }
        #endregion
    }
}
