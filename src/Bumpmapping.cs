/*
 * Lights a rendered 2D scene one light at a time. LoadContent loads the effects, caches the
 * lighting parameter handles and calls Reload, which sizes the Normals, Lighting and Emissive
 * targets to the back buffer. UpdateLight animates each light and works out its screen position,
 * direction and screen rectangle. Draw then adds every enabled light into Lighting while sampling
 * Normals, and combines the ambient-tinted scene, Lighting and Emissive into the output target.
 * Lights come from the game objects passed to Draw and from the active fluid particles.
 */
#region Using Statements
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
#endregion

namespace Medusa
{
	public class Bumpmapping
	{
		/// <summary>
		/// Taken from the game in LoadContent, so nothing that uses the device can run before
		/// LoadContent.
		/// </summary>
		GraphicsDevice graphicsDevice;
		/// <summary>
		/// Bound to texture slot 1 during Draw, so whatever it holds at that point is what every
		/// light samples.
		/// </summary>
		public RenderTarget2D Normals;
		/// <summary>
		/// Sums every light's additive contribution and is cleared to transparent black at the
		/// start of each Draw.
		/// </summary>
		public RenderTarget2D Lighting;
		public RenderTarget2D Emissive;
		public SpriteBatch SpriteBatch;
		public Effect LightingEffect;
        public Effect NormalRotationEffect;

		/// <summary>
		/// Looked up once in LoadContent, so DrawLight can set values for each light without name
		/// lookups.
		/// </summary>
		EffectParameter pScreenSize;
		EffectParameter pLightPosition;
		EffectParameter pLightRadius;
		EffectParameter pLightDirection;
		EffectParameter pInnerConeAngle;
		EffectParameter pConeAngleRange;
		EffectParameter pLightColor;
		EffectParameter pLightStrength;
		EffectParameter pSpecularColor;
		EffectParameter pShininess;

        public ScreenManager ScreenManager;
        public int NumLightsDrawn;

        Game Game;

        public Bumpmapping(Game game)
        {
            Game = game;
        }

		public void LoadContent()
		{
            graphicsDevice = Game.GraphicsDevice;
			
            this.SpriteBatch = new SpriteBatch(graphicsDevice);
            ScreenManager = ScreenManager.instance;
            NormalRotationEffect = Game.Content.Load<Effect>("SpriteBatchNormalRotation");
            LightingEffect = Game.Content.Load<Effect>("NewLighting");
            pScreenSize = LightingEffect.Parameters["ScreenSize"];
            pLightPosition = LightingEffect.Parameters["LightPosition"];
            pLightRadius = LightingEffect.Parameters["LightRadius"];
            pLightDirection = LightingEffect.Parameters["LightDirection"];
            pInnerConeAngle = LightingEffect.Parameters["InnerConeAngle"];
            pConeAngleRange = LightingEffect.Parameters["ConeAngleRange"];
            pLightColor = LightingEffect.Parameters["LightColor"];
            pLightStrength = LightingEffect.Parameters["LightStrength"];
            pSpecularColor = LightingEffect.Parameters["SpecularColor"];
            pShininess = LightingEffect.Parameters["Shininess"];
			
			// Reload comes after the effect load because it writes the ScreenSize parameter.
			Reload();
		}
		
		/// <summary>
		/// Disposes any earlier targets and recreates all three at the current back buffer size,
		/// format and multisample count, then refreshes ScreenSize from the viewport, so the
		/// targets and the shader's screen size stay in step.
		/// </summary>
		public void Reload()
		{
			PresentationParameters pp = graphicsDevice.PresentationParameters;

            if (Normals != null)
                Normals.Dispose();
			
            if (Lighting != null)
                Lighting.Dispose();
			
            if (Emissive != null)
                Emissive.Dispose();

            RenderTargetUsage usage = RenderTargetUsage.DiscardContents;

			Normals = new RenderTarget2D(graphicsDevice, pp.BackBufferWidth, pp.BackBufferHeight, false, pp.BackBufferFormat, pp.DepthStencilFormat, pp.MultiSampleCount, usage);
			Lighting = new RenderTarget2D(graphicsDevice, pp.BackBufferWidth, pp.BackBufferHeight, false, pp.BackBufferFormat, pp.DepthStencilFormat, pp.MultiSampleCount, usage);
            Emissive = new RenderTarget2D(graphicsDevice, pp.BackBufferWidth, pp.BackBufferHeight, false, pp.BackBufferFormat, pp.DepthStencilFormat, pp.MultiSampleCount, usage);
			
            LightingEffect.Parameters["ScreenSize"].SetValue(new Vector2(graphicsDevice.Viewport.Width, graphicsDevice.Viewport.Height));
		}

        #region Game methods


        /// <summary>
        /// Registers a light object at a world position. NoOffscreen is set when the owner is a
        /// player character or when the light is directional, and Owner is assigned only after the
        /// entity is added to the engine.
        /// </summary>
        public GameObject CreateLightObject(Light light, Vector2 position, Entity owner = null)
        {
            String className = "Lights\\light";
            GameObject newLight = new GameObject();
            newLight.Classfile = className;
            newLight.Position = position;
            newLight.Light = light;
            if (owner != null && owner.Character != null && owner.Character.Player)
                newLight.NoOffscreen = true;

            Engine.instance.AddEntity(newLight);

            newLight.Owner = owner;

            if (light.Type == LightType.Directional)
                newLight.NoOffscreen = true;
            return newLight;
        }

        #endregion
		
		
		/// <summary>
		/// Animates only the lights carried by active fluid particles. No object is passed, so
		/// their RemoveOnZero options never remove anything here; lights on game objects go through
		/// UpdateLightObject instead.
		/// </summary>
		public void Update(GameTime gameTime)
		{
            if (Engine.instance != null && Engine.instance.FluidSimulation != null)
            {
                for (int i = 0; i < Engine.instance.FluidSimulation.ActiveParticles.Count; i++)
                {
                    Particle particle = Engine.instance.FluidSimulation.Particles[Engine.instance.FluidSimulation.ActiveParticles[i]];
                    UpdateLight(particle.Light, Engine.instance.Camera, Engine.instance.World.SlowMo, (float)gameTime.ElapsedGameTime.TotalSeconds, null);
                }
            }
		}


        /// <summary>
        /// Returns without writing sceneOutput while screen effects are hidden or low detail mode
        /// is on. Otherwise it fills Lighting, then writes the scene tinted by the ambient color,
        /// Lighting alpha-blended over it, and Emissive added last.
        /// </summary>
        public void Draw(GameTime gameTime, RenderTarget2D sceneInput, RenderTarget2D sceneOutput, List<GameObject> renderableLights)
		{
			if (!ScreenEffects.Instance.Visible) return;
			if (ScreenManager.GameConfig.LowDetailMode) return;
			
			Vector4 ambientColor = Engine.instance.LevelSection.AmbientColor;
			
			Camera2D camera = Engine.instance.Camera;
			
			this.NumLightsDrawn = 0;

			graphicsDevice.SetRenderTarget(Lighting);
			graphicsDevice.Clear(Color.Transparent); // Black + transparent alpha

			graphicsDevice.Textures[1] = Normals;

            for (int i = 0; i < renderableLights.Count; i++)
            {
                GameObject light = renderableLights[i];
                // Objects without a Light are skipped, and DrawLight itself skips disabled lights.
                if (light.Light != null)
                {
                    DrawLight(light.Light, sceneInput, camera);
                }
            }

            if (Engine.instance.FluidSimulation != null)
            {
                for (int i = 0; i < Engine.instance.FluidSimulation.ActiveParticles.Count; i++)
                {
                    Particle particle = Engine.instance.FluidSimulation.Particles[Engine.instance.FluidSimulation.ActiveParticles[i]];
                    DrawLight(particle.Light, sceneInput, camera);
                }
            }
			
			graphicsDevice.SetRenderTarget(sceneOutput);
			graphicsDevice.Clear(Color.Black);
			SpriteBatch.Begin();
			// The ambient tint is the unlit base: with an ambient of (0.2, 0.2, 0.2, 1), a white
			// pixel starts at 20% brightness.
			SpriteBatch.Draw(sceneInput, sceneInput.Bounds, new Color(ambientColor));
			SpriteBatch.Draw(Lighting, Lighting.Bounds, Color.White);
			SpriteBatch.End();

			// Draw emissive light last
			SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive);
			SpriteBatch.Draw(Emissive, Emissive.Bounds, Color.White);
			SpriteBatch.End();
		}
		
		/// <summary>
		/// Draws only the part of sceneInput under light.Rect, blending additively so overlapping
		/// lights sum. Each light gets its own Begin/End because the parameters differ for each
		/// light. Rect and Position come from UpdateLight, which has to run for this light first.
		/// </summary>
		public void DrawLight(Light light, RenderTarget2D sceneInput, Camera2D camera)
		{
            if (!light.IsEnabled) return;

			pLightPosition.SetValue(light.Position); // The position is special: We setup our position in screen coordinates.
			// Position is already in screen pixels, so the world radius is scaled by zoom: radius
			// 50 at zoom 2 becomes 100.
			pLightRadius.SetValue(light.Radius * camera._currentZoom);
			pLightDirection.SetValue(Vector3.Normalize(light.CurrentDirection));
			// Cone angles reach the shader as cosines: inner 0.5 and outer 0.7 radians give about
			// 0.878 and a range of about -0.113.
			pInnerConeAngle.SetValue((float)Math.Cos(light.InnerConeAngle));
			pConeAngleRange.SetValue((float)(Math.Cos(light.OuterConeAngle) - Math.Cos(light.InnerConeAngle)));
			pLightColor.SetValue(light.Color);
			pLightStrength.SetValue(light.Strength);
			pSpecularColor.SetValue(light.SpecularColor);
			pShininess.SetValue(light.Shininess);
			
			SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive, SamplerState.LinearWrap, null, RasterizerState.CullNone, LightingEffect);

			SpriteBatch.Draw(sceneInput, light.Rect, light.Rect, Color.White);

			SpriteBatch.End();
		}

        /// <summary>
        /// Advances one light by dt and prepares the values DrawLight reads. obj is both the
        /// fallback entity to follow and the object that the RemoveOnZero options remove; when obj
        /// is null, nothing is removed.
        /// </summary>
        public void UpdateLight(Light light, Camera2D camera, float slowMo, float dt, GameObject obj = null)
        {
            if (!light.IsEnabled) return;

            // Captured on the first update only, so the zero-crossing test below keeps comparing
            // against the original sign.
            if (!light.StartingValuesSet)
            {
                light.StartingRadius = light.Radius;
                light.StartingValuesSet = true;
            }

            switch (light.Type)
            {
                case LightType.Point:
                    {
                        // The outer angle is 0.0001 radians wider, so the range sent in DrawLight
                        // is tiny but not exactly zero.
                        light.InnerConeAngle = (float)(Math.PI * 2.0 - 0.0001);
                        light.OuterConeAngle = (float)(Math.PI * 2.0);
                        light.Direction = new Vector3(0.0f, 0.0f, 1.0f);
                    } break;
                case LightType.Directional:
                    {
                        light.Position.Z = 0.0f;
                    } break;
            }

            Entity entity = light.FollowEntity ?? obj;

            light.Time += dt;
            if (light.RadiusModifier != 0.0f)
            {
                // Drift is scaled by slowMo, not dt. Radius 10, modifier 2, slowMo 0.5 and maximum
                // 10.5 give min(11, 10.5) = 10.5; the minimum is applied last, so it wins if it
                // exceeds the maximum.
                light.Radius = (float)Math.Max(Math.Min(light.Radius + light.RadiusModifier * slowMo, light.MaxRadius), light.MinRadius);
            }

            if (light.RemoveOnZeroRadius && obj != null && Engine.instance != null)
            {
                // Fires once the radius reaches zero or crosses it from its starting sign, for
                // example a radius that started at 20 and has shrunk to -1; a starting radius of
                // exactly zero never fires.
                bool checkZeroRadiusPassed = (light.StartingRadius > 0 && light.Radius <= 0) || (light.StartingRadius < 0 && light.Radius >= 0);
                if (checkZeroRadiusPassed)
                {
                    Engine.instance.RemoveEntity(obj, false);
                    return;
                }
            }

            if (light.StrengthModifier != 0.0f)
            {
                light.Strength = (float)Math.Max(Math.Min(light.Strength + light.StrengthModifier * slowMo, light.MaxStrength), light.MinStrength);
            }

            // Unlike the radius test, this looks only at the current strength.
            if(light.RemoveOnZeroStrength && obj != null && Engine.instance != null && light.Strength <= 0)
            {
                Engine.instance.RemoveEntity(obj, false);
                return;
            }

            if (light.OscillateStrength && Engine.instance != null)
            {
                float onlyLight = (light.UseOwnTime ? light.Time : ((float)Engine.instance.Time)) + light.TimeOffset;
                if (!light.DisableRandomTime)
                    onlyLight += light.RandTimeOffset; //We want each vine to have a different random time
                // Sine is remapped to the range 0 to 1, so the strength stays within Min and Max.
                float value = ((float)Math.Sin(onlyLight * light.StrengthCycleScale) + 1) * 0.5f;
                // Min 0.2 and max 1.0 with a sine of 0 give a value of 0.5 and a strength of 0.6;
                // this replaces any StrengthModifier result above.
                light.Strength = MathHelper.Lerp(light.MinStrength, light.MaxStrength, value);
            }

            if (light.OscillateRadius && Engine.instance != null)
            {
                float onlyLight = (light.UseOwnTime ? light.Time : ((float)Engine.instance.Time)) + light.TimeOffset;
                if (!light.DisableRandomTime)
                    onlyLight += light.RandTimeOffset; //We want each vine to have a different random time
                float value = ((float)Math.Sin(onlyLight * light.RadiusCycleScale) + 1) * 0.5f;
                // Replaces the radius drift result, after the zero-radius test has already run
                // this frame.
                light.Radius = MathHelper.Lerp(light.MinRadius, light.MaxRadius, value);
            }
			
			Vector3 currentDirection;
			
            if (entity != null)
            {
                // The bone is looked up by name once and then cached on the light.
                if (!String.IsNullOrEmpty(light.FollowBoneName) && light.FollowBone == null)
                {
                    light.FollowBone = entity.skeleton.FindBone(light.FollowBoneName);
                }

                if (light.FollowBone == null)
                {
                    // Only X and Y follow the entity, converted to screen coordinates; Z keeps its
                    // earlier value.
                    light.Position = new Vector3(camera.ConvertWorldToScreen(entity.Position), light.Position.Z);
                }
                else
                {

                    light.Position = new Vector3(camera.ConvertWorldToScreen(SpineFunc.GetBonePosition(entity, light.FollowBone)), light.Position.Z);
                }

                if (light.FollowBoneRotation && light.FollowBone != null)
                {
                    float rotation = SpineFunc.GetBoneRotation(entity, light.FollowBone);
                    currentDirection = Vector3.Transform(light.Direction, Matrix.CreateRotationZ(rotation + MathHelper.Pi));
                }
                else if (light.FollowOwnRotation && obj != null)
                {
                    // Runs only when an object was passed, yet the rotation comes from entity,
                    // which is FollowEntity whenever that is set.
                    currentDirection = Vector3.Transform(light.Direction, Matrix.CreateRotationZ(entity.Rotation));
                }
                else
                {
                    currentDirection = light.Direction;
                }
			} else {
                currentDirection = light.Direction;
			}


            light.CurrentDirection = currentDirection;

            // A light that is not directional covers a square around its screen position: position
            // (400, 300), radius 50 and zoom 2 give (300, 200, 200, 200).
            float _lightRadius = light.Radius * camera._currentZoom;
            if (light.Type == LightType.Directional)
            {
                light.Rect = new Rectangle(0, 0, this.graphicsDevice.Viewport.Width, this.graphicsDevice.Viewport.Height);
            }
            else
            {
                light.Rect = new Rectangle(
                    (int)(light.Position.X - _lightRadius),
                    (int)(light.Position.Y - _lightRadius),
                    (int)(_lightRadius * 2),
                    (int)(_lightRadius * 2));
            }
        }

        /// <summary>
        /// Passes the entity's own object so its light can follow it and the object can be removed.
        /// </summary>
        public void UpdateLightObject(Entity ent)
        {
            float elapsed = Engine.instance.ElapsedTime;
            GameObject obj = ent.GameObject;
            if (obj.Light != null)
            {
                UpdateLight(obj.Light, Engine.instance.Camera, Engine.instance.World.SlowMo, elapsed, obj);
            }
        }
	}
}
