// Animations, sounds and effects: each recruit type's sprite collection and the recruits' animator controller (its
// states, their behaviours and the lunge that the attack clip animates), the recruits' sound effects (an
// AudioClipCollection loaded from a folder of .wav files, the stand-in's blank clips), the event log's report sounds (one
// blank clip under each tag that the game's reports pass), the music of each game state,
// voice lines, town ambience, and the custom post effect's parameters.
using System.Collections.Generic;
using System.IO;
using Aoiti.Animations;
using Aoiti.Parties;
using Aoiti.Traits;
using UnityEngine;

namespace GameHost
{
    public static partial class Content
    {
        /// <summary>The attack frame that fires: its sprite event plays the recruit's effect and sound of this name.</summary>
        public const string FireEvent = "fire";

        public static RuntimeAnimatorController recruitAnimator;
        public static AudioClipCollection recruitSounds, reportSounds;
        public static AudioClip menuTheme, calmSeas, openWaters, warDrums;
        public static AudioClip marketChatter, emptyStreets, dayStreets, nightCrickets;
        public static SpeechPassiveAbility unitSpeech, agentSpeech;
        public static CustomEffectComponent customEffect;

        [Part(55)]
        static void BuildSounds()
        {
            string folder = Path.Combine(Path.GetTempPath(), "game-host-sounds", FireEvent);
            Directory.CreateDirectory(folder);
            foreach (string file in new[] { "musket shot.wav", "musket shot echo.wav" })
            {
                File.WriteAllBytes(Path.Combine(folder, file), new byte[0]);
            }
            recruitSounds = Asset<AudioClipCollection>("Recruit sounds", c => c.ReloadCollection(FireEvent, folder));
            reportSounds = Asset<AudioClipCollection>("Report sounds", c =>
            {
                foreach (string tag in new[] { "planting", "diplomacy", "magnifier", "military", "labor" })
                {
                    c[tag] = new List<AudioClipCollection.ClipData> { new AudioClipCollection.ClipData { clip = Clip(tag, 1) } };
                }
            });

            menuTheme = Clip("Menu theme", 90);
            calmSeas = Clip("Calm seas", 120);
            openWaters = Clip("Open waters", 100);
            warDrums = Clip("War drums", 80);
            marketChatter = Clip("Market chatter", 20);
            emptyStreets = Clip("Wind in empty streets", 20);
            dayStreets = Clip("Street by day", 20);
            nightCrickets = Clip("Crickets at night", 20);

            unitSpeech = Asset<SpeechPassiveAbility>("Unit speech", a => a.clips = new[] { Clip("[Soldier] At your command!", 2), Clip("[Soldier] Ready to march.", 2) });
            agentSpeech = Asset<SpeechPassiveAbility>("Agent speech", a => a.clips = new[] { Clip("[Agent] What news?", 2) });
            baseUnitTrait.abilities.Add(unitSpeech);
            baseAgentTrait.abilities.Add(agentSpeech);

            recruitAnimator = new RuntimeAnimatorController { name = "Recruit animator" };
            s_StateActions.Clear();
            State("Idle", 1f, true, RecruitAction.none, RecruitAction.idle, RecruitAction.idle_alt0);
            State("Move", 0.2f, true, RecruitAction.move);
            var attack = State("Attack", 0.3f, true, RecruitAction.attack);
            attack.behaviours.Add(ScriptableObject.CreateInstance<LerpAnimationBehaviour>());
            attack.curves.Add((typeof(RecruitAnimatorController), nameof(RecruitAnimatorController.lerpToTargetRatio), new AnimationCurve(new Keyframe(0, 0), new Keyframe(0.15f, 0.3f), new Keyframe(0.3f, 0))));
            State("Ability", 0.4f, false, RecruitAction.sideAbility).behaviours.Add(ScriptableObject.CreateInstance<EndAtLastFrameBehaviour>());
            State("Die", 0.4f, false, RecruitAction.die).behaviours.Add(ScriptableObject.CreateInstance<EndAtLastFrameBehaviour>());

            soldier.VFXEventAtTargetOnAttack = VFXManager.VFXEvent.BulletSpray;
            customEffect = Asset<CustomEffectComponent>("Custom effect");
        }

        /// <summary>The recruit prefab's sound effects: the AudioController that RecruitAnimatorController looks for in its children.</summary>
        [Part(62)]
        static void BuildRecruitSounds()
        {
            Make.Component<AudioController>(Make.Component<AudioSource>(Make.Child(recruitPrefab, "SFX")).gameObject, a => a.clipCollection = recruitSounds);
        }

        /// <summary>Each recruit type (also those other parts made) gets its sprite animations and the recruits' animator controller.</summary>
        [Part(99)]
        static void BuildRecruitAnimations()
        {
            foreach (RecruitType type in Object.FindObjectsOfType<RecruitType>())
            {
                type.animatorController = recruitAnimator;
                type.recruitSpriteCollection = Asset<RecruitSpriteCollection>(type.name + " animations", c =>
                {
                    c.Add(RecruitAction.idle, Anim(type.name + " idle", 0.5f, true, 2));
                    c.Add(RecruitAction.move, Anim(type.name + " move", 0.1f, true, 2));
                    c.Add(RecruitAction.attack, Anim(type.name + " attack", 0.15f, true, 2, FireEvent));
                    c.Add(RecruitAction.sideAbility, Anim(type.name + " ability", 0.2f, false, 2));
                    c.Add(RecruitAction.die, Anim(type.name + " dead", 0.4f, false, 1));
                });
            }
        }

        /// <summary>A blank clip of the given seconds.</summary>
        public static AudioClip Clip(string name, int seconds) => AudioClip.Create(name, 44100 * seconds, 2, 44100, false);

        /// <summary>Frames named "name 0", "name 1"…; the last one sends the event, if any.</summary>
        public static SpriteAnim Anim(string name, float frameTime, bool looping, int count, string lastFrameEvent = "")
        {
            var anim = new SpriteAnim { looping = looping, frames = new SpriteAnim.Frame[count] };
            for (int i = 0; i < count; i++)
            {
                anim.frames[i] = new SpriteAnim.Frame { sprite = Sprite(count == 1 ? name : name + " " + i), frameTime = frameTime, FXevent = i == count - 1 ? lastFrameEvent : "" };
            }
            return anim;
        }

        /// <summary>A state of the recruit animator, entered from any other state when the "action" parameter is one of the actions.</summary>
        static RuntimeAnimatorController.State State(string name, float length, bool loop, params RecruitAction[] actions)
        {
            var state = new RuntimeAnimatorController.State { name = name, length = length, loop = loop };
            foreach (RuntimeAnimatorController.State other in recruitAnimator.states)
            {
                other.transitions.Add(new RuntimeAnimatorController.Transition { to = name, condition = a => System.Array.IndexOf(actions, (RecruitAction)a.GetInteger("action")) >= 0 });
                RecruitAction[] back = s_StateActions[other];
                state.transitions.Add(new RuntimeAnimatorController.Transition { to = other.name, condition = a => System.Array.IndexOf(back, (RecruitAction)a.GetInteger("action")) >= 0 });
            }
            s_StateActions[state] = actions;
            recruitAnimator.states.Add(state);
            return state;
        }

        static readonly Dictionary<RuntimeAnimatorController.State, RecruitAction[]> s_StateActions = new Dictionary<RuntimeAnimatorController.State, RecruitAction[]>();
    }
}
