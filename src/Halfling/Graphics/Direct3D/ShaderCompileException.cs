/*
 * Reports a failed shader compile. It keeps the file path, entry point and compiler error text as
 * properties and also folds them into a multi-line exception message.
 */
using System;
using Halfling.Assets;
using Halfling.IO;

namespace Halfling.Graphics.D3D11
{
    internal class ShaderCompileException : Exception
    {
        public AbsolutePath Filepath { get; }
        public string EntryPoint { get; }
        public string ErrorMessage { get; }

        public ShaderCompileException(AbsolutePath filepath, string entryPoint, string errorMessage)
            : base($"Error compiling shader.\nFilepath: {filepath}\nEntry Point: {entryPoint}\nError Message: {errorMessage}")
        {
            Filepath = filepath;
            EntryPoint = entryPoint;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Used when there is no file path: Filepath keeps its default, and the message omits the
        /// path line.
        /// </summary>
        public ShaderCompileException(string entryPoint, string errorMessage)
            : base($"Error compiling shader.\nEntry Point: {entryPoint}\nError Message: {errorMessage}")
        {
            EntryPoint = entryPoint;
            ErrorMessage = errorMessage;
        }
    }
}
