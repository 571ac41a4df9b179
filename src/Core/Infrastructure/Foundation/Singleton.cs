/*
 * Keeps one static instance per derived type in I: the first Awake claims it, later duplicates
 * destroy their own GameObject, and OnDestroy frees the slot only for the holder.
 */
using UnityEngine;

namespace Core.Infrastructure.Foundation
{
    [DefaultExecutionOrder(-1000)]
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        [SerializeField] private bool dontDestroyOnLoad;

        public static T I { get; private set; }

        protected virtual void Awake()
        {
            if (I != null && I != this)
            {
				Destroy(gameObject);
                return;
            }

            I = (T)this;

            if (dontDestroyOnLoad)
            {
                DontDestroyOnLoad(gameObject);
            }
        }

        protected virtual void OnDestroy()
        {
			// A destroyed duplicate must not clear the slot of the live instance.
			if (I == this)
			{
				I = null;
			}
        }
    }
}
