using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace BRATAVIK.Huskarl
{
	/// <summary>
	/// Builds the visual effect a guise lays over the weapon it covers. The effect
	/// comes either from a built-in element or from another weapon's effect, whose
	/// particle systems are re-aimed along this weapon's blades.
	/// </summary>
	internal static class GuiseVisuals
	{
		/// <summary>
		/// Most blades one guise builds an effect on.
		/// </summary>
		private const int MaxBlades = 2;

		/// <summary>
		/// A second blade is kept only if its reach is at least this share of the
		/// longest blade's reach.
		/// </summary>
		private const float BladeShare = 0.6f;

		/// <summary>
		/// The shortest reach a blade may have.
		/// </summary>
		private const float Shortest = 0.05f;

		/// <summary>
		/// The longest reach a blade may have before its model is taken for
		/// something other than a weapon part.
		/// </summary>
		private const float Longest = 4f;

		/// <summary>
		/// Builds this guise's effect as a child of its visual, or returns null so
		/// the caller keeps the plain tint.
		/// </summary>
		internal static GameObject Build(GameObject host, string effect, List<Material> owned)
		{
			// No host means no effect; the caller keeps the plain tint.
			if (host == null) return null;

			GuiseElement element = GuiseElement.Of(effect);
			if (element == null)
			{
				GuiseDiag.Say("built-in '" + effect + "' has no profile");
				return null;
			}

			// Blades filters and orders the candidates, so an empty list means no mesh looked like
			// a weapon part.
			List<Blade> blades = Blades(host);
			if (blades.Count == 0)
			{
				GuiseDiag.Say("built-in '" + effect + "': no believable blade found");
				GuiseDiag.Describe("built-in", host);
				return null;
			}

			GameObject root = new GameObject("HuskarlGuiseEffect");
			root.transform.SetParent(host.transform, false);
			root.transform.localPosition = Vector3.zero;
			root.transform.localRotation = Quaternion.identity;
			root.transform.localScale = Vector3.one;

			// The limbs hang under blade bones elsewhere in the hierarchy, not under root, so
			// GuiseLimbs keeps track of them.
			GuiseLimbs limbs = root.AddComponent<GuiseLimbs>();

			for (int i = 0; i < blades.Count; i++)
			{
				Blade blade = blades[i];

				GameObject limb = new GameObject("GuiseBlade" + i);
				// Parented to the blade's bone so the effect follows it. The limb sits at the
				// blade's centre in that bone's space.
				limb.transform.SetParent(blade.Bone, false);
				limb.transform.localPosition = blade.Where.center;
				limb.transform.localRotation = Quaternion.identity;
				limb.transform.localScale = Vector3.one;
				// GuisePart marks everything built here, so Blades skips these renderers on a
				// later build.
				limb.AddComponent<GuisePart>();
				limbs.Limbs.Add(limb);

				BuildShell(limb.transform, blade, element, owned);

				// Passing the blade count splits one element's rate across the blades rather than
				// multiplying it.
				BuildSystem(limb.transform, blade, element, owned, blades.Count);

				if (element.Arcs)
				{
					BuildArcs(limb.transform, blade, element, owned);
				}

				// One light for the weapon rather than one per blade.
				if (i == 0)
				{
					BuildLight(limb.transform, blade, element);
				}
			}

			return root;
		}

		/// <summary>
		/// A tinted, pulsing copy of the blade's mesh drawn over it. A skinned blade's
		/// shell follows the same bones; an unskinned one's is scaled up slightly
		/// about the blade's centre.
		/// </summary>
		private static void BuildShell(Transform parent, Blade blade, GuiseElement element, List<Material> owned)
		{
			try
			{
				Mesh mesh = MeshOf(blade.Renderer);
				if (mesh == null) return;

				Material material = GuiseArt.Additive();
				if (material == null) return;

				// Listed in owned as soon as it exists, so it is recorded even if a later step
				// throws.
				owned.Add(material);

				Color tint = element.Colour;
				// The tint's alpha carries the shell's strength.
				tint.a = element.ShellStrength;
				GuiseArt.Tint(material, tint);

				SkinnedMeshRenderer skinned = blade.Renderer as SkinnedMeshRenderer;
				if (skinned != null)
				{
					GameObject skin = new GameObject("Shell");
					skin.transform.SetParent(parent, false);
					skin.AddComponent<GuisePart>();

					SkinnedMeshRenderer copy = skin.AddComponent<SkinnedMeshRenderer>();
					copy.sharedMesh = skinned.sharedMesh;
					// Sharing the source's bones makes the shell deform with the blade.
					copy.bones = skinned.bones;
					copy.rootBone = skinned.rootBone;
					copy.material = material;
					copy.shadowCastingMode = ShadowCastingMode.Off;
					copy.receiveShadows = false;

					// The limb sits at the blade's centre, so the shell is moved back by that
					// centre to line up with the original mesh.
					skin.transform.localPosition = -blade.Where.center;
					Pulse(skin, copy, tint);
					return;
				}

				GameObject shellPivot = new GameObject("ShellPivot");
				shellPivot.transform.SetParent(parent, false);
				shellPivot.transform.localPosition = Vector3.zero;
				// The pivot sits at the blade's centre, so the 6% enlargement spreads evenly
				// around the blade, not around the bone's origin.
				shellPivot.transform.localScale = Vector3.one * 1.06f;
				shellPivot.AddComponent<GuisePart>();

				GameObject shell = new GameObject("Shell");
				shell.transform.SetParent(shellPivot.transform, false);
				// Moved back by the centre so the copied mesh lines up with the original inside
				// the enlarged pivot.
				shell.transform.localPosition = -blade.Where.center;
				shell.AddComponent<GuisePart>();
				shell.AddComponent<MeshFilter>().sharedMesh = mesh;

				MeshRenderer renderer = shell.AddComponent<MeshRenderer>();
				renderer.material = material;
				renderer.shadowCastingMode = ShadowCastingMode.Off;
				renderer.receiveShadows = false;

				Pulse(shell, renderer, tint);
			}
			catch (Exception ex)
			{
				Safety.Failed("GuiseVisuals.BuildShell", ex);
			}
		}

		private static void Pulse(GameObject go, Renderer renderer, Color tint)
		{
			GuisePulse pulse = go.AddComponent<GuisePulse>();
			pulse.Target = renderer;
			pulse.Tint = tint;
		}

		/// <summary>
		/// The element's particles, emitted from the blade's mesh where it can be
		/// read and from the blade's bounds otherwise. The rate is shared between
		/// the blades.
		/// </summary>
		private static void BuildSystem(Transform parent, Blade blade, GuiseElement element, List<Material> owned, int blades)
		{
			try
			{
				GameObject holder = new GameObject(element.Key);
				holder.transform.SetParent(parent, false);
				holder.AddComponent<GuisePart>();
				// Mesh emission uses the mesh's own space, so the holder goes back to the bone's
				// origin. A box is centred on the limb, which is already at the blade's centre.
				// Keep this test the same as the one that picks the shape below.
				holder.transform.localPosition = blade.Renderer is MeshRenderer && Readable(blade) ? -blade.Where.center : Vector3.zero;

				ParticleSystem system = holder.AddComponent<ParticleSystem>();
				// A freshly added system may already be playing. It is stopped while being set up
				// and started at the end.
				system.Stop();

				ParticleSystem.MainModule main = system.main;
				main.loop = true;
				main.playOnAwake = true;
				main.maxParticles = 400;
				main.startLifetime = element.Lifetime;
				main.startSpeed = element.Speed;
				main.startSize = new ParticleSystem.MinMaxCurve(element.SizeMin, element.SizeMax);
				main.gravityModifier = element.Gravity;
				// World space leaves particles behind as the weapon moves.
				main.simulationSpace = ParticleSystemSimulationSpace.World;
				// Only the emitter's shape follows transform scale, not the particle sizes.
				main.scalingMode = ParticleSystemScalingMode.Shape;

				ParticleSystem.EmissionModule emission = system.emission;
				// Max guards against a zero count. Example: Rate 60 over 2 blades gives 30 each.
				emission.rateOverTime = element.Rate / Mathf.Max(1, blades);

				ParticleSystem.ShapeModule shape = system.shape;
				shape.enabled = true;

				MeshRenderer source = blade.Renderer as MeshRenderer;
				if (source != null && Readable(blade))
				{
					shape.shapeType = ParticleSystemShapeType.MeshRenderer;
					shape.meshRenderer = source;
					shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
				}
				else
				{
					shape.shapeType = ParticleSystemShapeType.Box;
					// The box takes the blade's bounds, and the limb already sits at their centre.
					shape.scale = blade.Where.size;
				}

				ParticleSystem.ColorOverLifetimeModule colour = system.colorOverLifetime;
				colour.enabled = true;
				colour.color = new ParticleSystem.MinMaxGradient(element.Ramp());

				if (element.GrowThenShrink)
				{
					ParticleSystem.SizeOverLifetimeModule size = system.sizeOverLifetime;
					size.enabled = true;
					size.size = new ParticleSystem.MinMaxCurve(1f, Grow());
				}

				if (element.Noise > 0f)
				{
					ParticleSystem.NoiseModule noise = system.noise;
					noise.enabled = true;
					noise.strength = element.Noise;
					noise.frequency = element.NoiseFrequency;
				}

				if (element.Drift != Vector3.zero)
				{
					ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
					velocity.enabled = true;
					velocity.space = ParticleSystemSimulationSpace.World;
					velocity.x = element.Drift.x;
					velocity.y = element.Drift.y;
					velocity.z = element.Drift.z;
				}

				ParticleSystemRenderer renderer = holder.GetComponent<ParticleSystemRenderer>();

				Material material = GuiseArt.Additive();
				if (material != null)
				{
					owned.Add(material);
					GuiseArt.SetTexture(material, GuiseArt.Sprite(element.Sprite));
					GuiseArt.Tint(material, Color.white);
					renderer.material = material;
				}

				renderer.shadowCastingMode = ShadowCastingMode.Off;
				renderer.receiveShadows = false;

				if (element.Stretch > 1f)
				{
					renderer.renderMode = ParticleSystemRenderMode.Stretch;
					renderer.lengthScale = element.Stretch;
				}

				system.Play();
			}
			catch (Exception ex)
			{
				Safety.Failed("GuiseVisuals.BuildSystem", ex);
			}
		}

		/// <summary>
		/// A particle's size over its life: quickly up to full, then down to nothing.
		/// </summary>
		private static AnimationCurve Grow()
		{
			AnimationCurve curve = new AnimationCurve();
			// Starts at 20% of full size, reaches full at 35% of life, and shrinks to nothing at
			// the end.
			curve.AddKey(0f, 0.2f);
			curve.AddKey(0.35f, 1f);
			curve.AddKey(1f, 0f);
			return curve;
		}

		/// <summary>
		/// Two lines running the length of the blade along its longest axis.
		/// </summary>
		private static void BuildArcs(Transform parent, Blade blade, GuiseElement element, List<Material> owned)
		{
			try
			{
				Vector3 size = blade.Where.size;
				// Half the longest side. Zero-size bounds give no arcs.
				float half = Mathf.Max(size.x, Mathf.Max(size.y, size.z)) * 0.5f;
				if (half <= 0f) return;

				// Only a strictly larger side wins, so ties go to the later axis. Example: size
				// (1, 2, 2) runs along forward.
				Vector3 axis = size.x > size.y && size.x > size.z
					? Vector3.right
					: size.y > size.z ? Vector3.up : Vector3.forward;

				for (int i = 0; i < 2; i++)
				{
					GameObject holder = new GameObject("Arc" + i);
					holder.transform.SetParent(parent, false);
					holder.AddComponent<GuisePart>();

					LineRenderer line = holder.AddComponent<LineRenderer>();
					line.useWorldSpace = false;
					line.positionCount = 9;
					line.numCapVertices = 0;
					// Width is 6% of the half length, scaled by the bone's x scale to follow the
					// blade's drawn size. Example: half 0.5 at scale 1 gives 0.03.
					line.widthMultiplier = half * 0.06f * Mathf.Abs(blade.Bone.lossyScale.x);
					line.shadowCastingMode = ShadowCastingMode.Off;
					line.receiveShadows = false;

					Material material = GuiseArt.Additive();
					if (material != null)
					{
						owned.Add(material);
						GuiseArt.Tint(material, element.Colour);
						line.material = material;
					}

					GuiseArc arc = holder.AddComponent<GuiseArc>();
					arc.Line = line;
					arc.From = -axis * half;
					arc.To = axis * half;
					// The arc's sway is 13% of the half length.
					arc.Amplitude = half * 0.13f;
				}
			}
			catch (Exception ex)
			{
				Safety.Failed("GuiseVisuals.BuildArcs", ex);
			}
		}

		/// <summary>
		/// A point light in the element's colour, without shadows.
		/// </summary>
		private static void BuildLight(Transform parent, Blade blade, GuiseElement element)
		{
			try
			{
				// A zero or negative intensity means the element has no light.
				if (element.LightIntensity <= 0f) return;

				GameObject holder = new GameObject("Light");
				holder.transform.SetParent(parent, false);
				holder.AddComponent<GuisePart>();

				Light light = holder.AddComponent<Light>();
				light.type = LightType.Point;
				light.color = element.Colour;
				light.intensity = element.LightIntensity;
				light.range = element.LightRange;
				light.shadows = LightShadows.None;
			}
			catch (Exception ex)
			{
				Safety.Failed("GuiseVisuals.BuildLight", ex);
			}
		}

		/// <summary>
		/// Whether a shader's name marks it as drawn blended rather than opaque.
		/// </summary>
		private static bool Transparent(string shader)
		{
			// A missing name counts as opaque, so Conform drops the system.
			if (string.IsNullOrEmpty(shader)) return false;

			// The name match ignores case.
			string name = shader.ToLowerInvariant();

			return name.Contains("particle")
				|| name.Contains("additive")
				|| name.Contains("alpha")
				|| name.Contains("transparent");
		}

		/// <summary>
		/// Builds an effect from another weapon's effect: each of its particle
		/// systems is re-aimed along this weapon's blades. Returns null when there
		/// is nothing to lend, no blade to carry it, or no system could be re-aimed.
		/// </summary>
		internal static GameObject BuildBorrowed(GameObject host, string donorPrefab, float scale)
		{
			if (host == null) return null;

			GameObject effectSource = GuiseEffects.EffectSource(donorPrefab);
			if (effectSource == null)
			{
				GuiseDiag.Say("borrowed '" + donorPrefab + "': that weapon has no effect to lend");
				return null;
			}

			List<Blade> blades = Blades(host);
			if (blades.Count == 0)
			{
				GuiseDiag.Say("borrowed '" + donorPrefab + "': no believable blade found");
				GuiseDiag.Describe("borrowed", host);
				return null;
			}

			GameObject harvest = null;

			try
			{
				harvest = new GameObject("GuiseHarvest");
				// Kept inactive so nothing instantiated under it wakes or plays before it is
				// re-aimed.
				harvest.SetActive(false);

				GameObject anchor = Object.Instantiate(effectSource, harvest.transform, false);

				// The donor's own scripts go before anything is read off it.
				foreach (MonoBehaviour script in anchor.GetComponentsInChildren<MonoBehaviour>(true))
				{
					// DestroyImmediate removes the scripts at once. Destroy would leave them in
					// place until the end of the frame, while the systems are being gathered.
					if (script != null) Object.DestroyImmediate(script);
				}

				List<ParticleSystem> systems = new List<ParticleSystem>(anchor.GetComponentsInChildren<ParticleSystem>(true));
				if (systems.Count == 0)
				{
					GuiseDiag.Say("borrowed '" + donorPrefab + "': nothing to harvest from it");
					// Returning here still runs the finally block that destroys harvest.
					return null;
				}

				GameObject root = new GameObject("HuskarlGuiseEffect");
				root.transform.SetParent(host.transform, false);
				root.transform.localPosition = Vector3.zero;
				root.transform.localRotation = Quaternion.identity;
				root.transform.localScale = Vector3.one;

				GuiseLimbs limbs = root.AddComponent<GuiseLimbs>();

				bool anyConformed = false;

				for (int i = 0; i < blades.Count; i++)
				{
					Blade blade = blades[i];

					GameObject limb = new GameObject("GuiseBlade" + i);
					limb.transform.SetParent(blade.Bone, false);
					limb.transform.localPosition = blade.Where.center;
					limb.transform.localRotation = Quaternion.identity;
					limb.transform.localScale = Vector3.one;
					limb.AddComponent<GuisePart>();
					limbs.Limbs.Add(limb);

					foreach (ParticleSystem original in systems)
					{
						if (original == null) continue;

						// Blades after the first take their own copies of each system.
						ParticleSystem system = original;
						// The first blade takes the harvested system itself. Later blades take
						// copies made under the inactive harvest.
						if (i > 0)
						{
							GameObject copy = Object.Instantiate(original.gameObject, harvest.transform, false);
							system = copy.GetComponent<ParticleSystem>();
						}

						if (system == null) continue;

						// Conform moves a kept system out of harvest and onto the limb, so it
						// outlives harvest's destruction.
						if (Conform(system, limb.transform, blade, scale))
						{
							anyConformed = true;
						}
					}
				}

				if (!anyConformed)
				{
					GuiseDiag.Say("borrowed '" + donorPrefab + "': "
						+ systems.Count + " systems found but none could be re-aimed");

					Object.Destroy(root);
					return null;
				}

				GuiseDiag.Say("borrowed '" + donorPrefab + "': "
					+ systems.Count + " systems on " + blades.Count + " blade(s), blade " + Reach(blades[0]).ToString("0.00") + "m");

				return root;
			}
			catch (Exception ex)
			{
				Safety.Failed("GuiseVisuals.BuildBorrowed", ex);
				return null;
			}
			finally
			{
				// Runs on every path. Anything still left under harvest goes with it.
				if (harvest != null) Object.Destroy(harvest);
			}
		}

		/// <summary>
		/// Re-aims one harvested system at a blade: parented to the blade's limb,
		/// simulated in local space, sized and capped by the blade's reach, and
		/// emitted from the blade's mesh or bounds. Returns false, and drops the
		/// system, when it has no usable blended material.
		/// </summary>
		private static bool Conform(ParticleSystem system, Transform limb, Blade blade, float scale)
		{
			try
			{
				// Clears any particles the donor had already emitted.
				system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

				GameObject go = system.gameObject;
				go.transform.SetParent(limb, false);
				// Same placement rule as BuildSystem: back to the bone's origin for mesh emission,
				// on the limb for a box.
				go.transform.localPosition = blade.Renderer is MeshRenderer && Readable(blade) ? -blade.Where.center : Vector3.zero;
				go.transform.localRotation = Quaternion.identity;
				go.transform.localScale = Vector3.one;

				go.SetActive(true);

				ParticleSystem.MainModule main = system.main;
				// Local space keeps borrowed particles riding on the blade.
				main.simulationSpace = ParticleSystemSimulationSpace.Local;
				main.scalingMode = ParticleSystemScalingMode.Shape;

				// A floor at Shortest keeps sizes visible on a tiny blade. Example: reach 1.0
				// gives size 0.05 to 0.11 and caps speed at 0.35.
				float reach = Mathf.Max(Shortest, Reach(blade));
				main.playOnAwake = true;
				main.loop = true;
				main.startSize = new ParticleSystem.MinMaxCurve(reach * 0.05f, reach * 0.11f);
				// Min only ever lowers the donor's speed, lifetime and particle count, never
				// raises them.
				main.startSpeedMultiplier = Mathf.Min(main.startSpeedMultiplier, reach * 0.35f);
				main.startLifetimeMultiplier = Mathf.Min(main.startLifetimeMultiplier, 1.2f);

				main.gravityModifierMultiplier *= 0.15f;

				main.maxParticles = Mathf.Min(main.maxParticles, 300);

				ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
				// The donor's velocity, force and inherited motion would carry particles off the
				// blade.
				velocity.enabled = false;
				ParticleSystem.ForceOverLifetimeModule force = system.forceOverLifetime;
				force.enabled = false;
				ParticleSystem.InheritVelocityModule inherit = system.inheritVelocity;
				inherit.enabled = false;

				ParticleSystem.EmissionModule emission = system.emission;
				emission.enabled = true;

				// A system with no rate of its own is given one in place of its bursts.
				if (emission.rateOverTime.constantMax <= 0.01f)
				{
					emission.SetBursts(new ParticleSystem.Burst[0]);
					emission.rateOverTime = 25f;
				}

				ParticleSystem.ShapeModule shape = system.shape;
				shape.enabled = true;
				// Clears the donor's own shape placement so emission sits on the limb.
				shape.position = Vector3.zero;
				shape.rotation = Vector3.zero;
				// The box branch below replaces this scale with the blade's size.
				shape.scale = Vector3.one;

				shape.radius = 0.0001f;
				shape.randomDirectionAmount = 0f;
				shape.sphericalDirectionAmount = 0f;
				shape.alignToDirection = false;

				MeshRenderer source = blade.Renderer as MeshRenderer;
				if (source != null && Readable(blade))
				{
					shape.shapeType = ParticleSystemShapeType.MeshRenderer;
					shape.meshRenderer = source;
					shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
				}
				else
				{
					shape.shapeType = ParticleSystemShapeType.Box;
					shape.scale = blade.Where.size;
				}

				ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
				// A system with nothing to draw with is dropped.
				if (renderer == null || renderer.sharedMaterial == null || renderer.sharedMaterial.shader == null)
				{
					Object.Destroy(go);
					return false;
				}

				// Only shaders whose names mark them as blended are kept.
				if (!Transparent(renderer.sharedMaterial.shader.name))
				{
					GuiseDiag.Say("dropped a system drawn with the opaque shader '"
						+ renderer.sharedMaterial.shader.name + "'");
					Object.Destroy(go);
					return false;
				}

				system.Clear(true);
				system.Play(true);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// How much a borrowed system should be scaled by: the reach of the weapon's
		/// longest blade against the largest mesh extent on the donor prefab, or 1
		/// where either cannot be measured.
		/// </summary>
		internal static float ScaleAgainst(GameObject host, string donorPrefab)
		{
			try
			{
				float reach = LongestBlade(host);
				if (reach <= 0f) return 1f;

				ObjectDB db = ObjectDB.instance;
				GameObject donor = db == null ? null : db.GetItemPrefab(donorPrefab);
				if (donor == null) return 1f;

				float extent = 0f;

				foreach (Renderer renderer in donor.GetComponentsInChildren<Renderer>(true))
				{
					if (renderer == null) continue;
					// Only mesh renderers are measured, so particle and line renderers do not
					// count toward the extent.
					if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;

					Mesh mesh = MeshOf(renderer);
					if (mesh == null || mesh.vertexCount == 0) continue;

					Vector3 size = Vector3.Scale(mesh.bounds.size, Abs(renderer.transform.lossyScale));
					extent = Mathf.Max(extent, Mathf.Max(size.x, Mathf.Max(size.y, size.z)));
				}

				if (extent <= 0f) return 1f;

				// Example: a 1.2 m blade against a donor extent of 2.4 gives 0.5.
				return reach / extent;
			}
			catch
			{
				return 1f;
			}
		}

		/// <summary>
		/// The reach of the weapon's longest believable blade, or zero.
		/// </summary>
		private static float LongestBlade(GameObject host)
		{
			List<Blade> blades = Blades(host);
			return blades.Count > 0 ? Reach(blades[0]) : 0f;
		}

		/// <summary>
		/// Every believable blade, longest first, kept to the longest and to those
		/// that are nearly as long as it.
		/// </summary>
		private static List<Blade> Blades(GameObject host)
		{
			List<Blade> found = new List<Blade>();

			// Without includeInactive, only active renderers are considered.
			foreach (Renderer renderer in host.GetComponentsInChildren<Renderer>())
			{
				if (renderer == null || !renderer.enabled) continue;
				if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
				// Skips this code's own shells so a rebuild never takes one as a blade.
				if (renderer.GetComponentInParent<GuisePart>() != null) continue;

				Mesh mesh = MeshOf(renderer);
				if (mesh == null || mesh.vertexCount == 0) continue;

				Blade blade = Locate(renderer, mesh);
				if (blade.Valid) found.Add(blade);
			}

			// Sorted by reach, longest first.
			found.Sort(delegate (Blade a, Blade b) { return Reach(b).CompareTo(Reach(a)); });

			List<Blade> kept = new List<Blade>();

			foreach (Blade blade in found)
			{
				if (kept.Count >= MaxBlades) break;

				// Because the list is sorted, every later blade is shorter too. Example: longest
				// 1.0, next 0.55 is below 0.6, so only one blade is kept.
				if (kept.Count > 0 && Reach(blade) < Reach(kept[0]) * BladeShare) break;

				kept.Add(blade);
			}

			return kept;
		}

		private static float Reach(Blade blade)
		{
			// Abs keeps a mirrored bone's negative scale from giving a negative reach.
			Vector3 size = Vector3.Scale(blade.Where.size, Abs(blade.Bone.lossyScale));
			return Mathf.Max(size.x, Mathf.Max(size.y, size.z));
		}

		/// <summary>
		/// Where the blade runs in a renderer. An unskinned renderer's mesh is
		/// already in its own space, so its bounds are the answer. A skinned one's
		/// blade sits on its dominant bone, and its extent is read through that
		/// bone's bind pose.
		/// </summary>
		private static Blade Locate(Renderer r, Mesh mesh)
		{
			Blade blade = new Blade { Renderer = r };

			SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
			if (skinned == null)
			{
				blade.Bone = r.transform;
				blade.Where = mesh.bounds;
				// default(Blade) has a null Renderer, so Valid rejects it.
				return Believable(blade) ? blade : default(Blade);
			}

			Transform[] bones = skinned.bones;
			Matrix4x4[] poses = mesh.bindposes;

			// A missing bones array counts as zero bones, which gives -1.
			int dominant = Dominant(mesh, bones == null ? 0 : bones.Length);
			if (bones == null || poses == null || dominant < 0 || dominant >= bones.Length || dominant >= poses.Length)
				return default(Blade);

			if (bones[dominant] == null) return default(Blade);

			blade.Bone = bones[dominant];
			// The bind pose carries mesh space into the bone's space, the same space the limb is
			// placed in.
			blade.Where = Owned(mesh, poses[dominant], dominant);

			return Believable(blade) ? blade : default(Blade);
		}

		/// <summary>
		/// The bone with the most weight, or -1 where the mesh carries none.
		/// </summary>
		private static int Dominant(Mesh mesh, int boneCount)
		{
			if (boneCount <= 0) return -1;

			BoneWeight[] weights = mesh.boneWeights;
			if (weights == null || weights.Length == 0) return -1;

			float[] total = new float[boneCount];
			foreach (BoneWeight w in weights)
			{
				// Every index is checked, since a weight can point past the bones array.
				if (w.boneIndex0 >= 0 && w.boneIndex0 < boneCount) total[w.boneIndex0] += w.weight0;
				if (w.boneIndex1 >= 0 && w.boneIndex1 < boneCount) total[w.boneIndex1] += w.weight1;
				if (w.boneIndex2 >= 0 && w.boneIndex2 < boneCount) total[w.boneIndex2] += w.weight2;
				if (w.boneIndex3 >= 0 && w.boneIndex3 < boneCount) total[w.boneIndex3] += w.weight3;
			}

			int pick = -1;
			float most = 0f;

			for (int i = 0; i < total.Length; i++)
			{
				// Only a strictly larger total wins, so ties go to the lower index, and all-zero
				// weights give -1.
				if (total[i] <= most) continue;
				most = total[i];
				pick = i;
			}

			return pick;
		}

		/// <summary>
		/// The blade's extent: its vertices carried through the bind pose, bounded.
		/// A mesh that cannot be read falls back to its bounds carried the same way.
		/// </summary>
		private static Bounds Owned(Mesh mesh, Matrix4x4 bind, int bone)
		{
			try
			{
				if (!mesh.isReadable) return Through(bind, mesh.bounds);

				Vector3[] vertices = mesh.vertices;
				// With fewer than eight vertices, the bounds' corners are used instead.
				if (vertices == null || vertices.Length < 8) return Through(bind, mesh.bounds);

				Bounds bounds = new Bounds(bind.MultiplyPoint3x4(vertices[0]), Vector3.zero);

				for (int i = 1; i < vertices.Length; i++)
				{
					bounds.Encapsulate(bind.MultiplyPoint3x4(vertices[i]));
				}

				return bounds;
			}
			catch (Exception caught)
			{
				Safety.Failed("GuiseVisuals.Owned", caught);
				return Through(bind, mesh.bounds);
			}
		}

		/// <summary>
		/// Every corner, carried: transforming the centre and the extents apart
		/// undercounts as soon as the bind pose rotates the weld off its axes.
		/// </summary>
		private static Bounds Through(Matrix4x4 m, Bounds box)
		{
			Vector3 c = box.center;
			Vector3 x = box.extents;

			// Corner 0 is all minus. Bits 1, 2 and 4 of i flip x, y and z to plus. Example: 5
			// gives (+x, -y, +z).
			Bounds bounds = new Bounds(m.MultiplyPoint3x4(new Vector3(c.x - x.x, c.y - x.y, c.z - x.z)), Vector3.zero);

			for (int i = 1; i < 8; i++)
			{
				Vector3 corner = new Vector3(
					c.x + ((i & 1) != 0 ? x.x : -x.x),
					c.y + ((i & 2) != 0 ? x.y : -x.y),
					c.z + ((i & 4) != 0 ? x.z : -x.z));

				bounds.Encapsulate(m.MultiplyPoint3x4(corner));
			}

			return bounds;
		}

		/// <summary>
		/// Whether a blade's reach lies between Shortest and Longest and its centre
		/// sits within 8m of its bone.
		/// </summary>
		private static bool Believable(Blade blade)
		{
			if (blade.Bone == null) return false;

			float reach = Reach(blade);
			if (reach < Shortest || reach > Longest) return false;

			Vector3 centre = Vector3.Scale(blade.Where.center, Abs(blade.Bone.lossyScale));
			// The centre is measured from the bone in scaled units against 8 m.
			return centre.magnitude <= 8f;
		}

		private static Vector3 Abs(Vector3 v)
		{
			return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
		}

		private static bool Readable(Blade blade)
		{
			Mesh mesh = MeshOf(blade.Renderer);
			return mesh != null && mesh.isReadable;
		}

		private static Mesh MeshOf(Renderer renderer)
		{
			SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
			if (skinned != null) return skinned.sharedMesh;

			// A null renderer gives a null mesh.
			MeshFilter filter = renderer == null ? null : renderer.GetComponent<MeshFilter>();
			return filter == null ? null : filter.sharedMesh;
		}

		private struct Blade
		{
			internal Renderer Renderer;
			internal Transform Bone;
			internal Bounds Where;

			/// <summary>
			/// Valid only checks the references, not the bounds.
			/// </summary>
			internal bool Valid { get { return Renderer != null && Bone != null; } }
		}
	}
}
