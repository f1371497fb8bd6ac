using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
	/// <summary>
	/// Saves and restores the bound render targets around off-screen passes. Start clears the
	/// stack at the beginning of every frame.
	/// </summary>
	public static class GraphicsDeviceHelpers
	{
		private static readonly Stack<RenderTargetBinding[]> renderTargetStack = new Stack<RenderTargetBinding[]>();

		public static void PushRenderTargets(GraphicsDevice graphicsDevice)
		{
			renderTargetStack.Push(graphicsDevice.GetRenderTargets());
		}

		public static void PopRenderTargets(GraphicsDevice graphicsDevice)
		{
			RenderTargetBinding[] bindings = renderTargetStack.Count > 0 ? renderTargetStack.Pop() : null;
			if (bindings == null || bindings.Length == 0)
				graphicsDevice.SetRenderTarget(null);
			else
				graphicsDevice.SetRenderTargets(bindings);
		}

		public static void ResetRenderTargetStack(GraphicsDevice graphicsDevice)
		{
			renderTargetStack.Clear();
		}
	}
}
