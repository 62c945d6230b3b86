/*
 * Builds one survivor at load time by cloning the commando body, swapping in a bundled model, and
 * registering that body, its skins, a palette skill slot, a character-select display and language
 * tokens. Init is the only entry point and its order matters: the bundle and manifest must exist
 * before any Load call, the portrait before the body and skins, and the body before the palette
 * slot and survivor def. The first SetupModel call, for the body model, builds the SkinDef array;
 * the display model then reuses it. The body index is resolved only once the catalog loads, so Is
 * and the mannequin hook stay inert until then.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace Viltrumite
{
    /// <summary>
    /// Shared base for the mod's survivors: the body wraps the commando rig,
    /// models come from the asset bundle with colour swaps read from skins.json,
    /// and an extra palette skill slot picks the colour variant.
    /// Specials are full ModelSkins, pickable from the skin list like any survivor's.
    /// </summary>
    public class Fighter
    {
        /// <summary>
        /// Set to whichever instance last ran Init.
        /// </summary>
        public static Fighter I;
        public static ManualLogSource Log;

        /// <summary>
        /// Display text stored under the language tokens built from Tok.
        /// </summary>
        public string Name, Display, Subtitle, Description, Outro, Fail, PaletteNote;
        public Color Color;
        public float Health, LevelHealth, Damage, LevelDamage, Armor, Regen, Speed, Mass;
        /// <summary>
        /// Radius of the single capsule hurtbox built in CreateBody.
        /// </summary>
        public float HurtRadius = 0.45f;
        public float Sort;

        public AssetBundle Bundle;
        public FManifest Man;
        public Texture2D Portrait;
        public GameObject Body;
        public SkinDef[] Skins;
        public string[] SkinOutfit;   // per entry: owning outfit, or null (specials have their own)
        public SkillDef[] Palettes;   // indexed by palette number
        /// <summary>
        /// Position of the palette GenericSkill among the body's GenericSkill components; it stays
        /// -1 until SetupPalette runs.
        /// </summary>
        public int PaletteSlot = -1;
        /// <summary>
        /// Stays None until RoR2Application.onLoad fires and the catalog lookup assigns it.
        /// </summary>
        public BodyIndex Index = BodyIndex.None;

        public static GameObject HitEffect, Shockwave;
        public static BuffDef KillSignal;
        /// <summary>
        /// Each hidden signal buff paired with the callback given to Signal.
        /// </summary>
        public static readonly List<(BuffDef, System.Action<CharacterBody>)> Signals = new();

        /// <summary>
        /// Suffix added to a special skin's group name, indexed by the skin's trailing number minus
        /// one.
        /// </summary>
        private static readonly string[] Roman = { "", " II", " III", " IV" };

        public string Lower => Name.ToLowerInvariant();
        /// <summary>
        /// Prefix for every language token, e.g. Name "Ab" gives "AB_".
        /// </summary>
        public string Tok => Name.ToUpperInvariant() + "_";

        /// <summary>
        /// False for null bodies and for any body before the body index is known.
        /// </summary>
        public bool Is(CharacterBody b) => b && Index != BodyIndex.None && b.bodyIndex == Index;

        /// <summary>
        /// Builds a lowercased bundle path under the survivor's folder, e.g. rel "skins.json"
        /// becomes "assets/&lt;lowercased name&gt;/skins.json".
        /// </summary>
        public T Load<T>(string rel) where T : Object =>
            Bundle.LoadAsset<T>(("assets/" + Name + "/" + rel).ToLowerInvariant());

        // ---- shared game-side assets / content helpers -----------------
        public static GameObject LoadGame(string key) => Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();

        /// <summary>
        /// Sound names are the lowercased survivor name plus "_" plus the group, and nothing plays
        /// when the computed gain is zero.
        /// </summary>
        public void Vo(GameObject src, string g) { float gn = Gain(src); if (gn > 0) WinAudio.Voice(Lower + "_" + g, gn); }
        public void Sfx(GameObject src, string g, float gain = 1) { float gn = Gain(src); if (gn > 0) WinAudio.Sfx(Lower + "_" + g, gain * gn); }
        /// <summary>
        /// Full volume for the local player's own body; otherwise a linear falloff to silence at 60
        /// units, capped at 0.8. At 30 units: (1 - 0.5) * 0.8 = 0.4.
        /// </summary>
        private static float Gain(GameObject src)
        {
            if (!src)
                return 0f;
            var cb = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            if (cb && cb.gameObject == src)
                return 1f;
            // Listens from the local body, or else the main camera; with neither, the source
            // counts as its own listener, so the distance is 0 and the gain is 0.8.
            Vector3 ear = cb ? cb.corePosition : (Camera.main ? Camera.main.transform.position : src.transform.position);
            return Mathf.Clamp01(1f - Vector3.Distance(ear, src.transform.position) / 60f) * 0.8f;
        }

        /// <summary>
        /// Registers a hidden, stackable buff that is used as a message, and stores it with the
        /// callback so the pair can be found by buff.
        /// </summary>
        public static BuffDef Signal(string name, System.Action<CharacterBody> onOwner)
        {
            var b = Buff(name, Color.white, true, false, Icons.Slashes());
            b.isHidden = true;
            Signals.Add((b, onOwner));
            return b;
        }
        /// <summary>
        /// Only the server adds buffs; each send lasts one second.
        /// </summary>
        public static void Send(CharacterBody body, BuffDef signal) { if (NetworkServer.active && body) body.AddTimedBuff(signal, 1f); }


        /// <summary>
        /// Creates and registers a BuffDef with a sprite made from the given texture.
        /// </summary>
        public static BuffDef Buff(string name, Color c, bool stack, bool debuff, Texture2D icon)
        {
            var b = ScriptableObject.CreateInstance<BuffDef>();
            b.name = name; b.buffColor = c; b.canStack = stack; b.isDebuff = debuff;
            b.iconSprite = Icons.Sprite(icon);
            ContentAddition.AddBuffDef(b);
            return b;
        }

        // ---- body + skins + character select --------------------------
        public bool Init(string dir)
        {
            // Set first so static code reached during setup can already find this instance.
            I = this;
            // The bundle file is named after the lowercased survivor name and sits in the plugin
            // directory.
            Bundle = AssetBundle.LoadFromFile(Path.Combine(dir, Lower));
            if (!Bundle)
            {
                Log.LogError(Lower + " asset bundle not found next to the dll");
                return false;
            }
            // Everything after this reads the manifest, so a missing skins.json stops setup here.
            Man = MiniJson.Manifest(Load<TextAsset>("skins.json").text);
            Log.LogInfo($"[{Name}] manifest: {Man.outfits.Length} outfits, {Man.specials.Length} specials, {Man.materials.Length} materials");
            // the Base outfit goes first
            Man.outfits = Man.outfits.OrderBy(o => o.name == "Base" ? 0 : 1).ToArray();
            // A portrait.png next to the dll replaces the built-in portrait; the 2x2 texture is
            // resized by LoadImage.
            var pic = Path.Combine(dir, "portrait.png");
            if (File.Exists(pic))
            {
                Portrait = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                Portrait.LoadImage(File.ReadAllBytes(pic));
            }
            else Portrait = Icons.Portrait();

            HitEffect = LoadGame("RoR2/Base/Loader/OmniImpactVFXLoader.prefab");
            Shockwave = LoadGame("RoR2/Base/FallBoots/BootShockwave.prefab");
            WinAudio.Init(Path.Combine(dir, "audio"));
            AddTokens();
            Body = CreateBody();
            SetupPalette();
            CreateSurvivor();
            // The body catalog is only filled during load, so the index is looked up then, by the
            // prefab name given in CreateBody.
            RoR2Application.onLoad += () => Index = BodyCatalog.FindBodyIndex(Name + "Body");

            // Kills by this survivor reach the server through the global death event, become a
            // signal buff on the killer, and that buff's callback runs FighterFeet.OnKill.
            KillSignal = Signal(Name + "KillSignal", _ => FighterFeet.OnKill());
            Body.AddComponent<SignalWatcher>();
            GlobalEventManager.onCharacterDeathGlobal += r => { if (Is(r.attackerBody)) Send(r.attackerBody, KillSignal); };
            HookMannequin();
            return true;
        }

        private void AddTokens()
        {
            LanguageAPI.Add(Tok + "NAME", Display);
            LanguageAPI.Add(Tok + "SUBTITLE", Subtitle);
            LanguageAPI.Add(Tok + "DESCRIPTION", Description);
            LanguageAPI.Add(Tok + "OUTRO", Outro);
            LanguageAPI.Add(Tok + "OUTRO_FAIL", Fail);
        }

        /// <summary>
        /// Renderer names carry their outfit before a double underscore, e.g. "Coat__arms" gives
        /// "Coat"; names without one belong to "Base".
        /// </summary>
        public static string OutfitOf(string rendererName) =>
            rendererName.Contains("__") ? rendererName[..rendererName.IndexOf("__")] : "Base";

        /// <summary>
        /// Renderers not listed in the manifest's materials count as "palette".
        /// </summary>
        private string Kind(string rendererName) =>
            Man.materials.FirstOrDefault(m => m.name == rendererName)?.kind ?? "palette";

        private GameObject CreateBody()
        {
            // The clone keeps the commando's components, stats slots and rig; only the stats, the
            // model and the hurtbox are replaced below.
            var commando = LoadGame("RoR2/Base/Commando/CommandoBody.prefab");
            var body = PrefabAPI.InstantiateClone(commando, Name + "Body");
            var cb = body.GetComponent<CharacterBody>();

            cb.baseNameToken = Tok + "NAME";
            cb.subtitleNameToken = Tok + "SUBTITLE";
            cb.bodyColor = Color;
            cb.baseMaxHealth = Health; cb.levelMaxHealth = LevelHealth;
            cb.baseDamage = Damage; cb.levelDamage = LevelDamage;
            cb.baseArmor = Armor;
            // Regen per level is a fifth of the base, e.g. base 2.5 gives 0.5 per level.
            cb.baseRegen = Regen; cb.levelRegen = Regen * 0.2f;
            cb.baseMoveSpeed = Speed;
            body.GetComponent<CharacterMotor>().mass = Mass;
            cb.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            cb.portraitIcon = Portrait;

            var loc = body.GetComponent<ModelLocator>();
            var cmdLoc = commando.GetComponent<ModelLocator>();
            var rig = cmdLoc.modelTransform;
            // Falls back to the old model's parent when the locator has no model base, so the new
            // model takes the old one's place in the hierarchy.
            var host = loc.modelBaseTransform ? loc.modelBaseTransform : loc.modelTransform.parent;
            // The commando model is destroyed before the new model is parented, so only one model
            // sits under the host.
            Object.DestroyImmediate(loc.modelTransform.gameObject);
            var model = Object.Instantiate(Load<GameObject>("mdl" + Name + ".prefab"), host);
            model.name = "mdl" + Name;
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            loc.modelTransform = model.transform;

            Rig.BorrowCommandoRig(model.transform, rig);
            SetupModel(model, cb);
            // Item displays come from the commando's rule set, read from the source prefab's
            // model.
            model.GetComponent<CharacterModel>().itemDisplayRuleSet = rig.GetComponent<CharacterModel>().itemDisplayRuleSet;

            var fs = rig.GetComponent<FootstepHandler>();
            var stomp = model.AddComponent<FootstepHandler>();
            stomp.baseFootstepString = "Play_player_footstep";
            stomp.enableFootstepDust = true;
            stomp.footstepDustPrefab = fs ? fs.footstepDustPrefab : null;
            body.AddComponent<FighterFeet>();

            // Hurtbox height is the head bone's height in model space plus 0.25, or 1.95 when no
            // "head" bone exists. A head at 1.6 gives h = 1.85 with the capsule center at 0.925,
            // so the capsule's bottom sits at the model origin.
            var head = model.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "head");
            float h = head ? model.transform.InverseTransformPoint(head.position).y + 0.25f : 1.95f;
            var hurt = new GameObject("MainHurtbox");
            hurt.transform.SetParent(model.transform, false);
            hurt.layer = LayerIndex.entityPrecise.intVal;
            var col = hurt.AddComponent<CapsuleCollider>();
            col.center = new Vector3(0, h / 2, 0); col.radius = HurtRadius; col.height = h;
            var hurtBox = hurt.AddComponent<HurtBox>();
            // One hurtbox serves as the group's main hurtbox and its only bullseye.
            var group = model.AddComponent<HurtBoxGroup>();
            hurtBox.healthComponent = body.GetComponent<HealthComponent>();
            hurtBox.isBullseye = true; hurtBox.hurtBoxGroup = group; hurtBox.indexInGroup = 0;
            group.hurtBoxes = new[] { hurtBox }; group.mainHurtBox = hurtBox; group.bullseyeCount = 1;
            Log.LogInfo($"[{Name}] hurtbox height {h:F2}");

            ContentAddition.AddBody(body);
            return body;
        }

        /// <summary>
        /// Shared by the body model (with its CharacterBody) and the display model (with null).
        /// </summary>
        private void SetupModel(GameObject model, CharacterBody cb)
        {
            var r = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            var cm = model.AddComponent<CharacterModel>();
            cm.body = cb;
            cm.autoPopulateLightInfos = true;
            // Hair and eye renderers ignore overlays; all others take them.
            cm.baseRendererInfos = r.Select(x => new CharacterModel.RendererInfo
            {
                renderer = x,
                defaultMaterial = x.sharedMaterial,
                defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                ignoreOverlays = Kind(x.name) == "hair" || Kind(x.name) == "eyes"
            }).ToArray();
            // Only Base-outfit renderers start visible; skins switch the others on.
            foreach (var x in r)
                x.gameObject.SetActive(OutfitOf(x.name) == "Base");
            // Skins are built once, on the first model set up, and that model becomes every skin's
            // root object.
            if (Skins == null)
                BuildSkins(model, cm.baseRendererInfos);
            model.AddComponent<FighterPalette>();
            var anim = model.GetComponent<Animator>();
            if (!anim)
                anim = model.AddComponent<Animator>();
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            anim.applyRootMotion = false;
            anim.runtimeAnimatorController = Load<RuntimeAnimatorController>("anim" + Name + ".controller");
            Log.LogInfo($"[{Name}] SetupModel rends={r.Length} ctrl={(anim.runtimeAnimatorController ? "ok" : "NULL")} avatar={(anim.avatar ? "ok" : "NULL")}");
            // The skin controller gets the skins and the animator data directly, and materials are
            // not waited on before the animator loads.
            var msc = model.AddComponent<ModelSkinController>();
            msc.skins = Skins;
            msc._animatorController = anim.runtimeAnimatorController;
            msc._avatar = anim.avatar;
            msc.DelayLoadingAnimatorUntilMaterialsHaveCompleted = false;
        }

        /// <summary>
        /// Outfit skins come first, in manifest order with Base first after Init's sort, followed
        /// by specials. SkinOutfit runs parallel to Skins: an outfit's name for each outfit skin
        /// and null for each special.
        /// </summary>
        private void BuildSkins(GameObject model, CharacterModel.RendererInfo[] infos)
        {
            var skins = new List<SkinDef>();
            var outfits = new List<string>();
            foreach (var o in Man.outfits)
            {
                // Base uses the portrait; other outfits use the icon of their default variant
                // folder, or the portrait if that icon is missing.
                var icon = o.name == "Base" ? Portrait : Load<Texture2D>($"skins/{o.@default}/icon.png");
                if (!icon)
                {
                    Log.LogWarning($"[{Name}] icon missing for {o.@default}");
                    icon = Portrait;
                }
                skins.Add(Skin(o.name, null, o.name == "Base" ? "Default" : o.display, icon));
                outfits.Add(o.name);
            }
            foreach (var s in Man.specials)
            {
                // A special with no icon in the bundle gets no skin at all, so later indices shift
                // down.
                var icon = Load<Texture2D>($"skins/{s.id}/icon.png");
                if (!icon)
                {
                    Log.LogWarning($"[{Name}] skin {s.id} missing from bundle");
                    continue;
                }
                // The number after the last underscore picks the suffix: "x_2" gives group + "
                // II", a missing or unparsable number counts as 1 (no suffix), and 7 clamps to "
                // IV".
                int n = int.TryParse(s.id[(s.id.LastIndexOf('_') + 1)..], out var nn) ? nn : 1;
                skins.Add(Skin(s.outfit, s.id, s.group + Roman[Mathf.Clamp(n - 1, 0, 3)], icon));
                outfits.Add(null);
            }
            Skins = skins.ToArray();
            SkinOutfit = outfits.ToArray();
            Log.LogInfo($"[{Name}] skins: {Skins.Length}");
            // Outfit skins (id null) only toggle renderers, while specials also replace each
            // renderer's material when the special's folder has one.
            SkinDef Skin(string outfit, string id, string name, Texture2D icon)
            {
                // e.g. id "x_2" gives "<Tok>SKIN_X_2"; outfit skins use the outfit name.
                string nameToken = Tok + "SKIN_" + (id ?? outfit).ToUpperInvariant();
                LanguageAPI.Add(nameToken, name);

                var skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
                skinParams.rendererInfos = infos.Select(ri => {
                        var mat = id == null ? null : Load<Material>($"skins/{id}/mat{ri.renderer.name}.mat");
                        if (mat)
                            ri.defaultMaterial = mat;
                        return ri;
                    }).ToArray();
                // Each skin shows exactly the renderers whose outfit prefix matches its outfit and
                // hides all others.
                skinParams.gameObjectActivations = infos.Select(ri => new SkinDefParams.GameObjectActivation
                {
                    gameObject = ri.renderer.gameObject,
                    shouldActivate = OutfitOf(ri.renderer.name) == outfit
                }).ToArray();
                skinParams.meshReplacements = new SkinDefParams.MeshReplacement[0];
                skinParams.projectileGhostReplacements = new SkinDefParams.ProjectileGhostReplacement[0];
                skinParams.minionSkinReplacements = new SkinDefParams.MinionSkinReplacement[0];
                skinParams.lightReplacements = new CharacterModel.LightInfo[0];

                var skin = ScriptableObject.CreateInstance<SkinDef>();
                skin.name = "skin" + Name + (id ?? outfit);
                skin.nameToken = nameToken;
                skin.rootObject = model;
                skin.skinDefParams = skinParams;
                skin.baseSkins = new SkinDef[0];
                skin.icon = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f));
                return skin;
            }
        }

        /// <summary>
        /// Variant numbers are 1-based into the outfit's variants, and 0 means keep the outfit's
        /// own colours. An unknown outfit, n out of range or a missing material all return null,
        /// e.g. n 3 on an outfit with two variants.
        /// </summary>
        public Material PaletteMaterial(string outfit, int n, string rendererName)
        {
            var o = Man.outfits.FirstOrDefault(x => x.name == outfit);
            if (o == null || n <= 0 || n > o.variants.Length)
                return null;
            return Load<Material>($"skins/{o.variants[n - 1]}/mat{rendererName}.mat");
        }

        private void SetupPalette()
        {
            // The extra GenericSkill is added after the commando's existing slots, so its index
            // comes last.
            var sl = Body.AddComponent<GenericSkill>();
            sl.skillName = Name + "Palette";
            sl.hideInCharacterSelect = false;

            // card d shows every outfit with its own colour variant d; outfits
            // with fewer variants keep their base colours
            int cards = Man.outfits.Max(o => o.variants.Length);
            // Card 0 is the default colours, so with a largest variant count of 3 there are four
            // defs, 0 through 3. Max needs at least one outfit in the manifest.
            Palettes = new SkillDef[cards + 1];
            for (int d = 0; d <= cards; d++)
            {
                var def = ScriptableObject.CreateInstance<SkillDef>();
                def.skillName = Name + "Palette" + d;
                def.name = def.skillName;
                def.skillNameToken = Tok + "PALETTE_" + d;
                def.skillDescriptionToken = Tok + "PALETTE_DESC";
                LanguageAPI.Add(def.skillNameToken, d == 0 ? "Default Colors" : $"Color Variant {d}");
                def.activationState = new SerializableEntityStateType(typeof(Idle));
                def.activationStateMachineName = "Body";
                def.baseRechargeInterval = 0f;
                // With a maximum stock of 0 and a required stock of 1, the slot never has enough
                // stock to activate.
                def.baseMaxStock = 0;          // a colour picker, not an ability
                def.requiredStock = 1;
                var sk = Load<Texture2D>($"palette/palette_{d}.png");
                if (sk)
                    def.icon = Sprite.Create(sk, new Rect(0, 0, sk.width, sk.height), new Vector2(0.5f, 0.5f));
                ContentAddition.AddSkillDef(def);
                Palettes[d] = def;
            }
            // Lists each outfit with its variant count, naming Base "Default".
            string summary = string.Join(", ", Man.outfits.Select(o => $"{(o.name == "Base" ? "Default" : o.display)} ({o.variants.Length})"));
            LanguageAPI.Add(Tok + "PALETTE_DESC", "Recolours the outfit skins with Invincible VS's colour variants: " + summary + ". Missing ones keep the outfit's colours. The icon shows each outfit with it.");

            // Family variant order equals palette number, so the chosen variant index is the
            // palette to apply.
            Assign(sl, Palettes);
            PaletteSlot = System.Array.IndexOf(Body.GetComponents<GenericSkill>(), sl);
        }

        private void CreateSurvivor()
        {
            // The display is a separate non-networked clone of the bundled model, set up like the
            // body but without a CharacterBody.
            var display = PrefabAPI.InstantiateClone(
                Load<GameObject>("mdl" + Name + ".prefab"), Name + "Display", false);
            SetupModel(display, null);
            var sd = ScriptableObject.CreateInstance<SurvivorDef>();
            sd.bodyPrefab = Body;
            sd.displayPrefab = display;
            sd.displayNameToken = Tok + "NAME";
            sd.descriptionToken = Tok + "DESCRIPTION";
            sd.outroFlavorToken = Tok + "OUTRO";
            sd.mainEndingEscapeFailureFlavorToken = Tok + "OUTRO_FAIL";
            sd.primaryColor = Color;
            sd.desiredSortPosition = Sort;
            sd.name = Name;
            ContentAddition.AddSurvivorDef(sd);
        }

        // Applies the chosen palette to the character-select mannequin.
        private void HookMannequin()
        {
            var type = typeof(RoR2.SurvivorMannequins.SurvivorMannequinSlotController);
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            var loadoutField = type.GetField("currentLoadout", flags);
            var mannequinField = type.GetField("mannequinInstanceTransform", flags);

            // After the game applies the loadout, this reads the mannequin and loadout from
            // private fields and passes the palette variant index to the mannequin's
            // FighterPalette.
            On.RoR2.SurvivorMannequins.SurvivorMannequinSlotController.ApplyLoadoutToMannequinInstance += (orig, self) =>
            {
                orig(self);
                var instance = mannequinField.GetValue(self) as Transform;
                var loadout = loadoutField.GetValue(self) as Loadout;
                // Skips other survivors' mannequins: each is a clone of its own survivor's display
                // prefab, named after it.
                if (!instance || loadout == null || Index == BodyIndex.None || PaletteSlot < 0
                    || !instance.name.StartsWith(Name + "Display"))
                    return;
                var pal = instance.GetComponentInChildren<FighterPalette>();
                if (pal)
                    pal.Set((int)loadout.bodyLoadoutManager.GetSkillVariant(Index, PaletteSlot));
            };
        }

        public void Passive(string name, string desc)
        {
            LanguageAPI.Add(Tok + "PASSIVE_NAME", name);
            LanguageAPI.Add(Tok + "PASSIVE_DESC", desc);
            Body.GetComponent<SkillLocator>().passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true, skillNameToken = Tok + "PASSIVE_NAME", skillDescriptionToken = Tok + "PASSIVE_DESC",
                icon = Sprite.Create(Portrait, new Rect(0, 0, Portrait.width, Portrait.height), new Vector2(0.5f, 0.5f))
            };
        }

        /// <summary>
        /// The entity state is registered alongside the skill. The def is placed in the slot named
        /// by slot, and any name other than PRIMARY, SECONDARY or UTILITY goes to the special slot.
        /// </summary>
        public T Skill<T>(string slot, string name, string desc, System.Type state, string machine,
            float cd, InterruptPriority prio, Texture2D icon, int stocks = 1) where T : SkillDef
        {
            var def = ScriptableObject.CreateInstance<T>();
            ContentAddition.AddEntityState(state, out _);
            def.skillName = Name + slot;
            def.name = def.skillName;
            def.skillNameToken = Tok + slot + "_NAME";
            def.skillDescriptionToken = Tok + slot + "_DESC";
            LanguageAPI.Add(def.skillNameToken, name);
            LanguageAPI.Add(def.skillDescriptionToken, desc);
            def.activationState = new SerializableEntityStateType(state);
            def.activationStateMachineName = machine;
            def.baseRechargeInterval = cd;
            def.baseMaxStock = stocks;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            // Skills with no cooldown consume no stock.
            def.stockToConsume = cd > 0 ? 1 : 0;
            def.interruptPriority = prio;
            def.isCombatSkill = true;
            // Every slot except the primary stops sprinting on use.
            def.cancelSprintingOnActivation = slot != "PRIMARY";
            def.canceledFromSprinting = false;
            def.fullRestockOnAssign = true;
            def.icon = Icons.Sprite(icon);
            ContentAddition.AddSkillDef(def);

            var loc = Body.GetComponent<SkillLocator>();
            Assign(slot == "PRIMARY" ? loc.primary : slot == "SECONDARY" ? loc.secondary :
                   slot == "UTILITY" ? loc.utility : loc.special, def);
            return def;
        }

        // Selectable options for a slot, via its skill family, set through
        // the slot's private field.
        private static void Assign(GenericSkill slot, params SkillDef[] defs)
        {
            var f = ScriptableObject.CreateInstance<SkillFamily>();
            f.name = defs[0].skillName + "Family";
            f.variants = defs.Select(def => new SkillFamily.Variant
            {
                skillDef = def,
                viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null)
            }).ToArray();
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(slot, f);
            ContentAddition.AddSkillFamily(f);
        }
    }
}
