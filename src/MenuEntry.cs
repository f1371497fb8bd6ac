/*
 * Holds one menu item: its text, its type, an optional background region, a keybind and its layout
 * size. Initialize places the entry through its menu and builds the label for settings types from
 * GameConfig. Update refreshes the live labels, fades the selection, and eases position and alpha
 * toward their targets on each call. Draw renders the background and centred text, with a color
 * chosen from the selection, the glow pass and the fades. CurrentMenu must be set before
 * Initialize, Update or Draw, because all of them read it.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TexturePackingRuntime;

namespace Medusa
{
    public sealed class MenuEntry
    {
        public delegate MenuScreen CreateMenu(MenuEntry title, Action<MenuScreen> callback);

        public float Width;
        public float Height;

        /// <summary>
        /// Update moves this value an eighth of the way toward TargetPosition on each call.
        /// </summary>
        private Vector2 _position;
        public Vector2 TargetPosition;
        
        /// <summary>
        /// Kept between 0 and 1 by Update.
        /// </summary>
        private float _selectionFade;

        public string Tag;


        public EnemyOption EnemyOption;
        public string help;

        public EntryType Type;
        public KeySection KeySection;

        public bool IsSelected;

        /// <summary>
        /// Initialize sets this for the resolution entry and the volume entries.
        /// </summary>
        private bool RightLeftSelection = false;
        public Keybind Keybind;
        /// <summary>
        /// While this is true, Update leaves the keybind label untouched.
        /// </summary>
        public bool SettingKey;

        public TextureBounds BackgroundTexture;

        public bool ConvertToTitle;
        public MenuEntry TitleTarget;
        public bool SelectOnExit;
        public CreateMenu CreateSubmenu;
        public Action<MenuScreen> CreateSubmenuCallback;
        public MenuScreen CurrentMenu;

        public bool IsCoop = false;

        /// <summary>
        /// Update moves _currentAlpha a tenth of the way toward _targetAlpha on each call.
        /// </summary>
        private float _currentAlpha = 1f, _targetAlpha = 1f;
        public float Spacing = 10;
        private float _scale = 1;
        private string _text = "";
        public SpriteFont font;

        /// <summary>
        /// A value of -1 means the entry has no slot.
        /// </summary>
        public int CampaignSlotIndex = -1;
        public int HistorySlotIndex = -1;

        public float TextScale = 1;

        public Color SelectedColor = Color.Red;
        public Color DeselectedColor = Color.White;

        /// <summary>
        /// Clearing either flag before Initialize keeps a position that was set beforehand.
        /// </summary>
        public bool InitializePosition = true;
        public bool InitializeTargetPosition = true;

        /// <summary>
        /// The screen scale used to draw this entry based on the resolution
        /// </summary>
        private float screenScale
        {
            get
            {
                return ScreenManager.instance.ScreenScale;
            }
        }
        
        /// <summary>
        /// Constructs a new menu entry with the specified text.
        /// </summary>
        public MenuEntry()
        {
            // Every other constructor chains to this one, so font is always set, and
            // ScreenManager.instance must exist before any entry is built.
            this.font = ScreenManager.instance.Fonts.VCR_28;
        }
        public MenuEntry(MenuScreen menu, string text, bool LargeText, EntryType type) : this()
        {
            CurrentMenu = menu;
            _text = text;
            this.Type = type;
        }
        public MenuEntry(MenuScreen menu, string text, TextureBounds BackgroundTexture, EntryType type)
            : this()
        {
            CurrentMenu = menu;
            _text = text;
            this.BackgroundTexture = BackgroundTexture;
            this.Type = type;
        }
        public MenuEntry(MenuScreen menu, string text, bool LargeText, EntryType type, string level) : this()
        {
            CurrentMenu = menu;
            _text = text;
            Tag = level;
            this.Type = type;
        }
        public MenuEntry(MenuScreen menu, string text, TextureBounds BackgroundTexture, EntryType type, string level)
            : this()
        {
            CurrentMenu = menu;
            _text = text;
            Tag = level;
            this.BackgroundTexture = BackgroundTexture;
            this.Type = type;
        }


        /// <summary>
        /// A keybind entry starts with empty text; Update fills in the name and the binding.
        /// </summary>
        public MenuEntry(MenuScreen menu, Keybind keybind) : this()
        {
            CurrentMenu = menu;
            _text = "";
            Type = EntryType.KeyBind;

            Keybind = keybind;
        }



        public string Text
        {
            get { return _text; }
            set { _text = value; }
        }
        public Vector2 Position
        {
            get { return _position; }
            set { _position = value; }
        }
        public float Alpha
        {
            get
            {
                return _currentAlpha;
            }
        }
        public float Scale
        {
            get { return _scale; }
            set { _scale = value; }
        }

        /// <summary>
        /// Only a zero dimension is filled, so sizes set beforehand are kept. Height comes from the
        /// background or the height of "M" in the font, and width from the background or the text
        /// measured now, so later text changes do not resize the entry. GetWidth and GetHeight
        /// apply the scaling.
        /// </summary>
        public void SetDimensions()
        {
            if (Height == 0)
            {

                if (BackgroundTexture != null)
                {
                    Height = BackgroundTexture.Height;
                }
                else
                    Height = font.MeasureString("M").Y;
            }
            if (Width == 0)
            {
                if (BackgroundTexture != null)
                    Width = BackgroundTexture.Width;
                else
                    Width = font.MeasureString(Text).X;
            }
        }

        public void Initialize()
        {
            ScreenManager manager = ScreenManager.instance;

            if (InitializePosition)
            {
                // Both values come from the same call, so by default the entry starts at its
                // target and does not slide in.
                Position = CurrentMenu.GetMenuEntryPosition(this);
            }
            if (InitializeTargetPosition)
            {
                TargetPosition = CurrentMenu.GetMenuEntryPosition(this);
            }

            // Types not matched below keep the text given to the constructor.
            if (Type == EntryType.Resolution)
            {
                _text = "分辨率：" + manager.GameConfig.Width + ":" + manager.GameConfig.Height;
                RightLeftSelection = true;
            }
            else if (Type == EntryType.FullScreen)
            {
                _text = "全屏：" + MiscFunc.BoolToString(manager.GameConfig.FullScreen);
            }
            else if (Type == EntryType.LowDetail)
            {
                _text = "低细节：" + MiscFunc.BoolToString(manager.GameConfig.LowDetailMode) ;
            }
            else if (Type == EntryType.AccessAll)
            {
                _text = "访问全部：" + MiscFunc.BoolToString(manager.GameConfig.AccessAll);
            }
            else if (Type == EntryType.FontSize)
            {
                string s = "小";
                if (manager.GameConfig.LargeFont)
                {
                    s = "大";
                }
                _text = "字体大小：" + s;
            }
            else if (Type == EntryType.SendStats)
            {
                _text = "发送状态：" + manager.GameConfig.SendStats.ToString().ToUpper();
            }
            else if (Type == EntryType.AimWithMovement)
            {
                _text = "用移动瞄准：" + manager.GameConfig.AimWithMovement.ToString().ToUpper();
            }
            else if (Type == EntryType.MouseSensitivity)
            {
                _text = "鼠标速度：" + manager.GameConfig.MouseSensitivity.ToString().ToUpper();
            }
            else if (Type == EntryType.MouseSmooth)
            {
                _text = "鼠标平滑：" + MiscFunc.BoolToString(manager.GameConfig.MouseSmooth);
            }
            else if (Type == EntryType.GamepadMode)
            {
                _text = "控制器：" + MiscFunc.BoolToString(manager.GameConfig.GamepadMode);
            }
            else if (Type == EntryType.Vibration)
            {
                _text = "震动：" + MiscFunc.BoolToString(manager.GameConfig.Vibration);
            }
            else if (Type == EntryType.Dualshock)
            {
                _text = "PS4 IMAGES: " + MiscFunc.BoolToString(manager.GameConfig.Dualshock);
            }
            else if (Type == EntryType.ShowWaypoints)
            {
                _text = "游戏内路点：" + MiscFunc.BoolToString(manager.GameConfig.ShowWaypointsIngame);
            }
            else if (Type == EntryType.MusicVolume)
            {
                Text = "音乐：" + manager.GameConfig.MusicVolume.ToString() + "%";
                RightLeftSelection = true;
            }
            else if (Type == EntryType.MouseSensitivity)
            {
                Text = "鼠标灵敏度：" + manager.GameConfig.MouseSensitivity.ToString() + "x";
            }
            else if (Type == EntryType.EffectsVolume)
            {
                Text = "特效：" + manager.GameConfig.EffectsVolume.ToString() + "%";
                RightLeftSelection = true;
            }
            else if (Type == EntryType.VoiceVolume)
            {
                Text = "语音：" + manager.GameConfig.VoiceVolume.ToString() + "%";
                RightLeftSelection = true;
            }
            else if (Type == EntryType.Cursor)
            {
                // The label depends on the current cursor's index in Cursors, and indexes 0 to 4
                // each have a name.
                int cur = ScreenManager.instance.Cursors.IndexOf(ScreenManager.instance.Cursor);
                if (cur == 0)
                {
                    Text = "默认";
                }
                else if (cur == 1)
                {
                    Text = "括号";
                }
                else if (cur == 2)
                {
                    Text = "圆圈";
                }
                else if (cur == 3)
                {
                    Text = "十字";
                }
                else if (cur == 4)
                {
                    Text = "三角";
                }

            }
            else if (Type == EntryType.CursorColor)
            {
                // IndexOf returns -1 for a color that is not in the list, which is mapped to 0.
                // The number shown is one-based: index 2 is shown as 3.
                int cur = ScreenManager.instance.CursorColors.IndexOf(ScreenManager.instance.GameConfig.CursorColor);
                cur = cur == -1 ? 0 : cur;
                Text = "颜色：" + (cur + 1);
            }
        }

        public bool IsBackItem()
        {
            return Type == EntryType.BackItem;
        }

        public bool IsSelectable()
        {
            // Separators, plain text and titles cannot be selected.
            return Type != EntryType.Separator && Type != EntryType.BlankSeparator && Type != EntryType.Text && Type != EntryType.Title;
        }

        /// <summary>
        /// Updates the alpha value depending on whether the menu is hidden or not.
        /// </summary>
        private void UpdateAlpha()
        {
            // A hidden menu fades to 0; otherwise the target follows the menu's transition alpha.
            // Each call closes a tenth of the gap, so going from 0 toward 1 gives 0.1, 0.19,
            // 0.271; the speed depends on the call rate, not on elapsed time.
            _targetAlpha = CurrentMenu.Hidden ? 0f : CurrentMenu.TransitionAlpha;
            _currentAlpha = _currentAlpha + (_targetAlpha - _currentAlpha) / 10;
        }
        
        /// <summary>
        /// Updates this entry.
        /// </summary>
        public void Update(bool isSelected, GameTime gameTime)
        {
            ScreenManager manager = ScreenManager.instance;
            this.IsSelected = isSelected;

            if (IsSelectable())
            {
                // When the entry is selected, fade the selection fade up to a maximum of 1,
                // otherwise fade it down to 0.
                float fadeSpeed = (float)gameTime.ElapsedGameTime.TotalSeconds * 4;

                if (isSelected)
                    _selectionFade = Math.Min(_selectionFade + fadeSpeed, 1);
                else
                    _selectionFade = Math.Max(_selectionFade - fadeSpeed, 0);
            }

            // These labels are rebuilt on every call, so config changes show at once. Sensitivity
            // uses one decimal place, so 2 is shown as "2.0x".
            if (Type == EntryType.MusicVolume)
            {
                Text = "音乐：" + manager.GameConfig.MusicVolume.ToString() + "%";
            }
            else if (Type == EntryType.EffectsVolume)
            {
                Text = "特效：" + manager.GameConfig.EffectsVolume.ToString() + "%";
            }
            else if (Type == EntryType.VoiceVolume)
            {
                Text = "语音：" + manager.GameConfig.VoiceVolume.ToString() + "%";
            }
            else if (Type == EntryType.MouseSensitivity)
            {
                Text = "鼠标速度：" + manager.GameConfig.MouseSensitivity.ToString("0.0") + "x";
            }
            else if (Type == EntryType.KeyBind)
            {
                if (!SettingKey)
                {
                    // In gamepad mode the label shows the name of the Button value; otherwise
                    // MiscFunc formats the binding.
                    if (manager.GameConfig.GamepadMode)
                    {
                        _text = Keybind.Name + ": " + Keybind.Button.ToString();
                    }
                    else
                    {
                        _text = Keybind.Name + ": " + MiscFunc.KeybindToString(Keybind);
                    }
                }
            }

            // The step is an eighth of the remaining gap: a gap of 80 moves 10, then 8.75.
            _position = _position + (TargetPosition - _position) / 8;
            UpdateAlpha();
        }

        /// <summary>
        /// Draws this entry.
        /// </summary>
        public void Draw(bool isGlow)
        {
            ScreenManager manager = ScreenManager.instance;
            SpriteBatch spriteBatch = manager.SpriteBatch;

            // Draw the selected entry the selection color, otherwise use white.
            Color color;
            // The entry's own scale is multiplied by the resolution-based screen scale.
            float scale = _scale * manager.ScreenScale;
            if (Type == EntryType.Title)
            {
                // A title ignores selection. Both branches multiply the entry's eased alpha by the
                // menu's transition alpha.
                color = (isGlow ? manager.UiGreen : Color.White)
                         * _currentAlpha * CurrentMenu.TransitionAlpha;
            }
            else
            {
                if (isGlow)
                {
                    // In the glow pass a selected entry gets full UiGreen and the others get
                    // half-strength green.
                    color = IsSelected ? manager.UiGreen : manager.UiGreen * 0.5f;
                }
                else
                {
                    color = IsSelected ? SelectedColor : DeselectedColor;
                }
                color *= CurrentMenu.TransitionAlpha * _currentAlpha;
            }
            

            // The origin is the horizontal centre of the top edge, so Position is the top centre
            // of the background; titles never draw one.
            if (BackgroundTexture != null && Type != EntryType.Title)
            {
                spriteBatch.Draw(manager.UIDict.Texture, this.Position, BackgroundTexture.Location, color, 0, new Vector2(BackgroundTexture.Width * 0.5f, 0), scale, SpriteEffects.None, 0);
            }

            // Draw text, centered on the middle of the line.
            Vector2 pos = this.Position;
            if (BackgroundTexture != null)
            {
                // Moving down half the scaled background height centres the text vertically inside
                // it.
                pos.Y += BackgroundTexture.Height * 0.5f * scale;
            }

            // An origin of half the measured text size centres the string on pos; the text is
            // drawn at scale times TextScale.
            spriteBatch.DrawString(font, _text, pos,
                                    color, 0, font.MeasureString(Text) * 0.5f,
                                    scale * TextScale, SpriteEffects.None, 0);
        }

        public float GetHeight()
        {
            // The stored size is multiplied by the entry scale and the screen scale, so 200 × 1 ×
            // 1.5 gives 300.
            return this.Height * _scale * screenScale;
        }
        public float GetWidth()
        {
            return this.Width * _scale * screenScale;
        }

        public float GetSpacing()
        {
            return this.Spacing * screenScale;
        }
    }
}
