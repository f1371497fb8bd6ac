/*
 * Builds the editor's draggable "Settings" window and routes each control's changes into the
 * shared Editor and World objects. InitializeComponent creates the controls and attaches the
 * handlers. Changing the layer selection rewrites the World's selected-layer flags, then
 * GetPrefabFolder and LoadPrefabList run in that order, since both depend on Prefabfolder. Saving
 * a prefab writes the selected entities as XML into that folder and reloads the list. The lighting
 * button serializes the ambient and background colors and the directional lights to XML and puts
 * the text on the clipboard from a separate thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Nuclex.UserInterface;
using Nuclex.UserInterface.Controls;
using Nuclex.UserInterface.Controls.Desktop;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Xml.Serialization;
using ProjectMercury;
using System.Text.RegularExpressions;
using System.Threading;
using Medusa.Physics.Dynamics;

namespace Medusa.Edit
{
    public class WorldEditor : WindowControl
    {
        Editor Editor;
        World CurrentWorld;

        /// <summary>
        /// These two fields are read only while the controls are built, to fill the width and
        /// height boxes.
        /// </summary>
        float m_width = 0;
        float m_height = 0;

        /// <summary>
        /// Subfolder under Content/Prefabs that GetPrefabFolder sets from the current layer, and
        /// that loading and saving prefabs both use.
        /// </summary>
        public string Prefabfolder;

        WaypointType WaypointTypeSelect;

        public ListControl layerList;
        public LabelControl widthEntryLabel;
        public InputControl widthEntryBox;
        public LabelControl heightEntryLabel;
        public InputControl heightEntryBox;
        public OptionControl rotationsnapOption;
        public ListControl gridList;
        public LabelControl prefabLabel;
        public ListControl prefabList;
        public LabelControl prefabnameEntryLabel;
        public InputControl prefabnameEntryBox;
        public ButtonControl prefabsaveButton;
        public ListControl entitytypeList;
        public ButtonControl ambientButton;
        public ButtonControl backgroundColorButton;
        public ButtonControl copylightinfoButton;

        public float Width
        {
            get
            {
                try
                {
                    // Every character except digits and dots is removed, and the cleaned text is
                    // written back to the box before parsing: "12a.5" becomes "12.5" and returns
                    // 12.5, while "1.2.3" or empty text fails to parse and returns 0.
                    widthEntryBox.Text = Regex.Replace(widthEntryBox.Text, "[^0-9.]", "");
                    return float.Parse(widthEntryBox.Text);
                }
                catch
                {
                    return 0;
                }
            }
            set { m_width = value; }
        }
        public float Height
        {
            get
            {
                try
                {
                    // Same cleaning and parsing as Width, applied to the height box.
                    heightEntryBox.Text = Regex.Replace(heightEntryBox.Text, "[^0-9.]", "");
                    return float.Parse(heightEntryBox.Text);
                }
                catch
                {
                    return 0;
                }
            }
            set { m_height = value; }
        }

        public WorldEditor(Editor Editor)
        {
            // World and section size are captured first because InitializeComponent reads m_width,
            // m_height and Editor.
            this.Editor = Editor;
            this.CurrentWorld = Editor.World;
            this.m_width = Editor.LevelSection.Width;
            this.m_height = Editor.LevelSection.Height;

            InitializeComponent();
        }

        public void GetPrefabFolder()
        {
            // A flag combination from a multi-row selection that is not itself a named Layer
            // member fails IsDefined and goes to "Other". A defined layer with no branch below
            // leaves Prefabfolder unchanged.
            if(Enum.IsDefined(typeof(Layer), CurrentWorld.SelectLayer) == false)
            {
                Prefabfolder = "Other";
                return;
            }

            if (CurrentWorld.SelectLayer == Layer.GAME)
            {
                Prefabfolder = "Game";
                return;
            }
            if (CurrentWorld.SelectLayer == Layer.BACKGROUND)
            {
                Prefabfolder = "Background";
                return;
            }
            if (CurrentWorld.SelectLayer == Layer.FOREGROUND)
            {
                Prefabfolder = "Foreground";
                return;
            }
            if (CurrentWorld.SelectLayer == Layer.HORIZON1)
            {
                Prefabfolder = "Horizon1";
                return;
            }
            if (CurrentWorld.SelectLayer == Layer.HORIZON2)
            {
                Prefabfolder = "Horizon2";
                return;
            }
            if (CurrentWorld.SelectLayer == Layer.HORIZON3)
            {
                Prefabfolder = "Horizon3";
                return;
            }
            if (CurrentWorld.SelectLayer == Layer.FULLBRIGHT)
            {
                Prefabfolder = "Fullbright";
                return;
            }
        }

        private void layerChange(object sender, EventArgs arguments)
        {
            ListControl list = (ListControl)sender;
            // Reset before OR-ing so that layers whose rows were deselected drop out.
            CurrentWorld.SelectLayer = 0;

            if (list.SelectedItems.Count > 0)
            {
                foreach (int index in list.SelectedItems)
                {
                    int i = index;
                    // Row index n becomes bit 2^n, so the list order has to follow the bit order
                    // of Layer: rows 0 and 2 give 1 | 4 = 5.
                    i = (int)Math.Pow(2, i);
                    CurrentWorld.SelectLayer |= (Layer)i;
                }
            }

            // Selection and open editors are cleared so nothing from the previous layer set stays
            // active.
            Editor.SelectedEntities.Clear();

            Editor.CloseEditors();

            GetPrefabFolder();
            LoadPrefabList();
        }

        private void entitytypeChange(object sender, EventArgs arguments)
        {
            ListControl list = (ListControl)sender;

            if (list.SelectedItems.Count > 0)
            {
                // Reset to BASIC first so that only row 5 ends up as LEVELSECTION. Rows 4 and 5
                // both use OBJECT and differ only in this value, and row 0 ("All") maps to BRUSH.
                Editor.World.GameLayerGameObjectType = GameObjectType.BASIC;
                
                if (list.SelectedItems[0] == 0)
                {
                    Editor.World.GameLayerEntityType = EntityType.BRUSH;
                }
                else if (list.SelectedItems[0] == 1)
                {
                    Editor.World.GameLayerEntityType = EntityType.PARTICLE;
                }
                else if (list.SelectedItems[0] == 2)
                {
                    Editor.World.GameLayerEntityType = EntityType.SOUNDEFFECT;
                }
                else if (list.SelectedItems[0] == 3)
                {
                    Editor.World.GameLayerEntityType = EntityType.CHARACTER;
                }
                else if (list.SelectedItems[0] == 4)
                {
                    Editor.World.GameLayerEntityType = EntityType.OBJECT;
                }
                else if (list.SelectedItems[0] == 5)
                {
                    Editor.World.GameLayerEntityType = EntityType.OBJECT;
                    Editor.World.GameLayerGameObjectType = GameObjectType.LEVELSECTION;
                }
            }
        }

        private void gridsnapChange(object sender, EventArgs arguments)
        {
            ListControl list = (ListControl)sender;

            if (list.SelectedItems.Count > 0)
            {
                // Each row gives the pixel distance its label shows, converted to simulation
                // units, and row 0 turns snapping off with 0.
                if (list.SelectedItems[0] == 0)
                {
                    Editor.SnapToGrid = 0;
                }
                else if (list.SelectedItems[0] == 1)
                {
                    Editor.SnapToGrid = ConvertUnits.ToSimUnits(1);
                }
                else if (list.SelectedItems[0] == 2)
                {
                    Editor.SnapToGrid = ConvertUnits.ToSimUnits(5);
                }
                else if (list.SelectedItems[0] == 3)
                {
                    Editor.SnapToGrid = ConvertUnits.ToSimUnits(50);
                }
                else if (list.SelectedItems[0] == 4)
                {
                    Editor.SnapToGrid = ConvertUnits.ToSimUnits(150);
                }
            }
        }

        private void prefablistClicked(object sender, EventArgs arguments)
        {
            ListControl list = (ListControl)sender;;

            if (list.SelectedItems.Count > 0)
            {
                // Copying the clicked name into the name box means pressing Save writes over that
                // prefab's file.
                string prefabname = list.Items[list.SelectedItems[0]];
                prefabnameEntryBox.Text = prefabname;
            }
        }

        private void prefabsaveClicked(object sender, EventArgs arguments)
        {
            if (Editor.SelectedEntities.Count == 0)
                return;

            string lname = prefabnameEntryBox.Text; //get the edited level name.

            // Any character the platform forbids in file names is removed, so "a/b" becomes "ab".
            string invalidfilenamechars = new string(System.IO.Path.GetInvalidFileNameChars()) +
                                    new string(System.IO.Path.GetInvalidFileNameChars());
            Regex containsABadCharacter = new Regex("[" + Regex.Escape(invalidfilenamechars) + "]");
            lname = containsABadCharacter.Replace(lname, "");

            FileInfo filetodelete = new FileInfo("Content//Prefabs//" + Prefabfolder + "//" + lname + ".xml");
            // Delete does nothing when no file exists, and File.Open with Create below also
            // truncates.
            filetodelete.Delete();

            Prefab prefab = new Prefab(); //Create a prefab object to save.

            for (int i = 0; i < Editor.SelectedEntities.Count; i++)
            {
                if (i > 0)
                {
                    // Offsets are measured from the first selected entity, which gets none here:
                    // with the first at (10,5) and another at (13,9), the second gets (3,4). The
                    // live entities themselves are modified.
                    Editor.SelectedEntities[i].PrefabOffset = Editor.SelectedEntities[i].Position - Editor.SelectedEntities[0].Position;
                }
            }

            prefab.Entities = Editor.SelectedEntities.ToArray();

            string FilePathName = "Content/Prefabs/" + Prefabfolder + "/" + lname + ".xml";

            // The stream is closed after serializing, and then the list is reloaded so a new name
            // shows up.
            FileStream serfs = File.Open(FilePathName, FileMode.Create);
            XmlSerializer ser = Util.GetXmlSerializer<Prefab>();
            ser.Serialize(serfs, prefab);
            serfs.Close();

            LoadPrefabList();
        }

        private void RotationSnapChange(object sender, EventArgs arguments)
        {
            OptionControl optionControl = (OptionControl)sender;

            // Mirrors the checkbox straight into Editor.RotationSnap.
            Editor.RotationSnap = optionControl.Selected;
        }

        public void LoadPrefabList()
        {
            prefabList.Items.Clear();
            // Clearing the selection as well as the items avoids leaving indexes that point past a
            // shorter list.
            prefabList.SelectedItems.Clear();

            List<string> prefablist = new List<string>();

            var dirInfo = Util.GetDirectoryInfo("Content\\Prefabs\\" + Prefabfolder + "\\");

            List<FileInfo> files = new List<FileInfo>();

            files = dirInfo.GetFiles("*.xml").ToList();

            string root = dirInfo.FullName;

            for (int i = 0; i < files.Count; i++)
            {
                int remove = files[i].Name.LastIndexOf(".");
                // Cuts four characters at the last dot, so "Crate.xml" becomes "Crate".
                prefablist.Add(files[i].Name.Remove(remove, 4));
            }

            foreach (var pre in prefablist)
            {
                prefabList.Items.Add(pre);
            }
        }

        /// <summary>
        /// Lays out the controls top to bottom, using lastY as a running vertical offset. Layers
        /// allow multiple selection, and the others allow a single one. The prefab list is filled
        /// here from the default layer selection before its handler is attached. The window is 220
        /// wide and anchored to the parent's right edge by UniScalar(1, -220). The lighting button
        /// builds its XML, strips the declaration and root line, adds a bare
        /// "&lt;ClassLighting&gt;" opener and removes blank lines.
        /// </summary>
        public void InitializeComponent()
        {
            float lastY = 30;

            widthEntryLabel = new LabelControl();
            widthEntryLabel.Text = "W:";
            widthEntryLabel.Bounds = new UniRectangle(10, lastY, 20, 20);

            widthEntryBox = new InputControl();
            widthEntryBox.Bounds = new UniRectangle(25, lastY, 40, 20);
            widthEntryBox.Text = this.m_width.ToString();

            heightEntryLabel = new LabelControl();
            heightEntryLabel.Text = "H:";
            heightEntryLabel.Bounds = new UniRectangle(80, lastY, 20, 20);

            heightEntryBox = new InputControl();
            heightEntryBox.Bounds = new UniRectangle(95, lastY, 40, 20);
            heightEntryBox.Text = this.m_height.ToString();

            lastY += 20;

            layerList = new ListControl();
            layerList.Bounds = new UniRectangle(new UniScalar(10), new UniScalar(lastY), 200, 140);
            layerList.Slider.Bounds.Location.X.Offset -= 1;
            layerList.Slider.Bounds.Location.Y.Offset += 1;
            layerList.Slider.Bounds.Size.Y.Offset -= 2;

            layerList.Items.Add("Game");
            layerList.Items.Add("Character");
            layerList.Items.Add("Foreground");
            layerList.Items.Add("Background");
            layerList.Items.Add("Horizon1");
            layerList.Items.Add("Horizon2");
            layerList.Items.Add("Horizon3");
            layerList.Items.Add("Fullbright");
            layerList.Items.Add("Decal");
            layerList.SelectedItems.Add(0);
            layerList.SelectionChanged += new EventHandler(layerChange);
            layerList.SelectionMode = ListSelectionMode.Multiple;

            lastY += 140 + 20;

            rotationsnapOption = new OptionControl();
            rotationsnapOption.Bounds = new UniRectangle(10, lastY, 150, 16);
            rotationsnapOption.Text = "Rotation Snap";
            rotationsnapOption.Selected = Editor.RotationSnap;

            rotationsnapOption.Changed += new EventHandler(RotationSnapChange);

            lastY += 20;

            gridList = new ListControl();
            gridList.Bounds = new UniRectangle(new UniScalar(10), new UniScalar(lastY), 200, 70);
            gridList.Slider.Bounds.Location.X.Offset -= 1;
            gridList.Slider.Bounds.Location.Y.Offset += 1;
            gridList.Slider.Bounds.Size.Y.Offset -= 2;

            gridList.Items.Add("0");
            gridList.Items.Add("1");
            gridList.Items.Add("5");
            gridList.Items.Add("50");
            gridList.Items.Add("150");
            gridList.SelectedItems.Add(3);
            gridList.SelectionChanged += new EventHandler(gridsnapChange);
            gridList.SelectionMode = ListSelectionMode.Single;

            lastY += 70;

            prefabLabel = new LabelControl();
            prefabList = new ListControl();

            prefabLabel.Bounds = new UniRectangle(10, lastY, 200, 24);
            prefabLabel.Text = "Prefabs";

            prefabList.Bounds = new UniRectangle(new UniScalar(10), new UniScalar(lastY + 20), 200, 120);
            prefabList.Slider.Bounds.Location.X.Offset -= 1;
            prefabList.Slider.Bounds.Location.Y.Offset += 1;
            prefabList.Slider.Bounds.Size.Y.Offset -= 2;
            GetPrefabFolder();
            LoadPrefabList();

            prefabList.SelectionMode = ListSelectionMode.Single;
            prefabList.SelectionChanged += new EventHandler(prefablistClicked);

            lastY += 150;

            prefabnameEntryLabel = new LabelControl()
            {
                Text = "Prefab Name:",
                Bounds = new UniRectangle(new UniScalar(10), lastY, 20, 24)
            };

            prefabnameEntryBox = new InputControl()
            {
                Bounds = new UniRectangle((float)10 + (prefabnameEntryLabel.Text.Length * 8), lastY, 70, 24),
                Text = Editor.Levelname
            };

            lastY += 30;

            prefabsaveButton = new ButtonControl();
            prefabsaveButton.Bounds = new UniRectangle(10, lastY, 60, 24);
            prefabsaveButton.Text = "Save";
            prefabsaveButton.Pressed += new EventHandler(prefabsaveClicked);

            lastY += 30;

            //EntityTypeList
            entitytypeList = new ListControl();
            entitytypeList.Bounds = new UniRectangle(10, lastY, 200, 130);

            entitytypeList.Items.Add("All");
            entitytypeList.Items.Add("Particles");
            entitytypeList.Items.Add("Sounds");
            entitytypeList.Items.Add("Characters");
            entitytypeList.Items.Add("GameObjects");
            entitytypeList.Items.Add("Sections");

            entitytypeList.SelectedItems.Add(0);
            entitytypeList.SelectionChanged += new EventHandler(entitytypeChange);
            entitytypeList.SelectionMode = ListSelectionMode.Single;
            lastY += 140;

            ambientButton = new ButtonControl
            {
                Bounds = new UniRectangle(10, lastY, 200, 24),
                Text = "Set Ambient Light"
            };

            ambientButton.Pressed += (object sender, EventArgs e) =>
            {
                if(Editor.ColorEditor == null)
                {
                    Editor.OpenColorPicker(EditValueType.LEVEL_AMBIENT_COLOR, null);
                }
            };

            lastY += 30;

            backgroundColorButton = new ButtonControl
            {
                Bounds = new UniRectangle(10, lastY, 200, 24),
                Text = "Set Background Color"
            };

            backgroundColorButton.Pressed += (object sender, EventArgs e) =>
            {
                if (Editor.ColorEditor == null)
                {
                    Editor.OpenColorPicker(EditValueType.LEVEL_BACKGROUND_COLOR, null);
                }
            };

            lastY += 30;

            copylightinfoButton = new ButtonControl
            {
                Bounds = new UniRectangle(10, lastY, 200, 24),
                Text = "Copy Lighting Info"
            };

            copylightinfoButton.Pressed += (object sender, EventArgs e) =>
            {
                ClassLighting lighting = new ClassLighting();

                lighting.AmbientColor = Engine.instance.LevelSection.AmbientColor;
                lighting.BackgroundColor = Engine.instance.LevelSection.BackgroundColor;

                lighting.DirectionalLights = new List<Light>();

                foreach(var entity in Engine.instance.Entities)
                {
                    if(entity.Type == EntityType.OBJECT && entity.GameObject.Light != null && entity.GameObject.Light.Type == LightType.Directional)
                    {
                        lighting.DirectionalLights.Add(entity.GameObject.Light);
                    }
                }

                StringWriter textWriter = new StringWriter();

                var ser = Util.GetXmlSerializer<ClassLighting>();

                ser.Serialize(textWriter, lighting);

                ClipboardText = textWriter.ToString();

                // Skips the declaration and the root line (with its namespaces), and where the new
                // line is "\r\n" the empty piece the split leaves between them.
                int charsToSkip = Environment.NewLine.Length + 1;
                var lines = ClipboardText.Split(Environment.NewLine.ToCharArray()).Skip(charsToSkip).ToArray();
                ClipboardText = "<ClassLighting>\n" + string.Join(Environment.NewLine, lines);

                ClipboardText = Regex.Replace(ClipboardText, @"^\s+$[\r\n]*", string.Empty, RegexOptions.Multiline);

                Thread thread = new Thread(new ThreadStart(SetClipboardText));
                thread.TrySetApartmentState(ApartmentState.STA);
                thread.Start();
            };

            lastY += 30;

            Bounds = new UniRectangle(new UniScalar(1, -220), new UniScalar(0, 0), 220, lastY + 20);
            Title = "Settings";

            EnableDragging = true;

            Children.Add(widthEntryLabel);
            Children.Add(widthEntryBox);
            Children.Add(heightEntryLabel);
            Children.Add(heightEntryBox);
            Children.Add(rotationsnapOption);
            Children.Add(layerList);
            Children.Add(gridList);
            Children.Add(prefabLabel);
            Children.Add(prefabList);
            Children.Add(prefabnameEntryLabel);
            Children.Add(prefabnameEntryBox);
            Children.Add(prefabsaveButton);
            Children.Add(entitytypeList);
            Children.Add(ambientButton);
            Children.Add(backgroundColorButton);
            Children.Add(copylightinfoButton);
        }

        /// <summary>
        /// Set by the lighting button's handler before it starts the thread, and read by
        /// SetClipboardText on that thread.
        /// </summary>
        string ClipboardText;

        /// <summary>
        /// The attribute has effect only on an entry point. The apartment here comes from
        /// TrySetApartmentState in the button handler.
        /// </summary>
        [STAThread]
        private void SetClipboardText()
        {
            // Clipboard access needs an STA thread on Windows, which is why this runs on its own
            // thread with its apartment set to STA where the platform has apartments.
            System.Windows.Forms.Clipboard.SetText(ClipboardText);
            // Runs on the clipboard thread, after SetText returns.
            Engine.instance.AddConsoleText("Light Info Copied to Clipboard");
        }
    }
}
