using System;
using System.Collections.Generic;
using Medusa.Physics.Dynamics;
using Nuclex.UserInterface.Controls.Desktop;

namespace Medusa.Edit
{
	/// <summary>
	/// State of the world editor: the edited world and level section, the selection, the snap
	/// settings and the colour and direction editor windows.
	/// </summary>
	public class Editor
	{
		public static Editor instance_editor;

		/// <summary>
		/// Side in pixels of the direction editor's pad.
		/// </summary>
		public static int LightDirectionPaneSize = 200;

		public World World;
		public LevelSection LevelSection;
		public string Levelname;

		public List<Entity> SelectedEntities = new List<Entity>();

		/// <summary>
		/// Grid step in simulation units; 0 turns snapping off.
		/// </summary>
		public float SnapToGrid;
		public bool RotationSnap;

		public WindowControl ColorEditor;
		public DirectionEditor DirectionEditor;

		public void CloseEditors()
		{
			ColorEditor = null;
			DirectionEditor = null;
		}

		public void OpenColorPicker(EditValueType editType, Entity entity)
		{
			throw new NotImplementedException();
		}

		public void UpdateColorEditor()
		{
			throw new NotImplementedException();
		}

		public void DrawColorEditor()
		{
			throw new NotImplementedException();
		}

		public void UpdateDirectionEditor()
		{
			throw new NotImplementedException();
		}

		public void DrawDirectionEditor()
		{
			throw new NotImplementedException();
		}
	}
}
