// Scene 1: the natives play their turns with their own AI behaviour (Content.AIBehaviours).
namespace GameHost
{
    public static partial class Scenes
    {
        [Part(31)]
        static void GameNativesAI()
        {
            natives.AIbehaviour = Content.nativesAI;
        }
    }
}
