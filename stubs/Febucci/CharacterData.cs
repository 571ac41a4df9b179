// Stand-in for Febucci Text Animator's CharacterData (the typewriter passes one per revealed character).
namespace Febucci.TextAnimatorCore.Text
{
    public struct CharacterData
    {
    }
}
