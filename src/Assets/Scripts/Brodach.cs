/*
 * Drives a Spine character between sleeping and awake loops, based on how close CharacterMain.I is
 * and on dialogue events. Update polls the distance every frame and SetTalking reacts to
 * DialogueService. Both go through PlayAwake or PlayEnteringSleep, which end in PlayState setting
 * track 0. A wake during sleep is not played at once: it is stored, the exit animation starts when
 * the current sleep loop completes, and OnAnimationComplete then picks Awake or Talking.
 */
using GamePlay;
using Spine;
using Spine.Unity;
using UnityEngine;

[DisallowMultipleComponent]
public class Brodach : MonoBehaviour
{
    private const string AwakeAnimation        = "Br_idle_awak";
    private const string SleepAnimation        = "Br_idle_sleep_01";
    private const string SleepVariationAnimation = "Br_idle_sleep_02";
    private const string TalkAnimation         = "Br_idle_talk";
    private const string EnterSleepAnimation   = "Br_into_sleep";
    private const string ExitSleepAnimation    = "Br_outo_sleep";

    /// <summary>
    /// EnteringSleep, SleepVariation and LeavingSleep play once and are followed up in
    /// OnAnimationComplete; the other states loop.
    /// </summary>
    private enum BrodachState
    {
        Sleeping,
        SleepVariation,
        EnteringSleep,
        LeavingSleep,
        Awake,
        Talking
    }

    [Header("Spine")]
    [SerializeField] private SkeletonAnimation skeletonAnimation;
    [SerializeField, Min(0f)] private float mixDuration = 0.12f;

    [Header("Awakening")]
    [SerializeField, Min(0f)] private float wakeDistance = 2f;
    [SerializeField, Min(0f)] private float sleepDelay = 5f;

    [Header("Sleep variation")]
    [SerializeField, Min(0f)] private float minSleepVariationDelay = 12f;
    [SerializeField, Min(0f)] private float maxSleepVariationDelay = 25f;

    private BrodachState currentState = BrodachState.Sleeping;
    private TrackEntry currentEntry;
    /// <summary>
    /// Where a pending wake ends up, read when the exit animation completes.
    /// </summary>
    private BrodachState stateAfterLeavingSleep = BrodachState.Awake;
    private bool isTalking;
    private bool isPlayerNearby;
    /// <summary>
    /// Set when a wake arrives during the sleep loop, so the exit animation waits for that loop's
    /// Complete instead of cutting in.
    /// </summary>
    private bool leaveSleepRequested;
    private float nextSleepVariationAt;
    /// <summary>
    /// Infinity means no sleep is pending, since Time.time never reaches it; with sleepDelay 5,
    /// leaving range at t=10 allows sleep from t=15.
    /// </summary>
    private float sleepAtTime = float.PositiveInfinity;

    private void Awake()
    {
        if (skeletonAnimation == null)
            skeletonAnimation = GetComponentInChildren<SkeletonAnimation>(true);

        if (skeletonAnimation == null)
        {
            Debug.LogError("Brodach requires a SkeletonAnimation.", this);
            enabled = false;
            return;
        }

        skeletonAnimation.Initialize(false);
        if (!skeletonAnimation.valid)
        {
            Debug.LogError("Brodach could not initialize its Spine skeleton.", this);
            enabled = false;
            return;
        }

        // currentEntry is still null here, so PlayAwake sets the awake loop directly, without the
        // exit-from-sleep animation.
        isPlayerNearby = IsPlayerNearby();
        if (isPlayerNearby)
            PlayAwake();
        else
            PlaySleep();
    }

    private void OnEnable()
    {
        DialogueService.ActorSpeakingChanged += OnActorSpeakingChanged;

        if (skeletonAnimation != null && skeletonAnimation.valid)
            skeletonAnimation.AnimationState.Complete += OnAnimationComplete;
    }

    private void Update()
    {
        bool playerNearby = IsPlayerNearby();
        if (playerNearby != isPlayerNearby)
        {
            isPlayerNearby = playerNearby;

            if (isPlayerNearby)
            {
                if (!isTalking)
                    PlayAwake();
            }
            else if (!isTalking)
            {
                // Only arms the timer; the block below starts sleep once it passes. While talking,
                // SetTalking arms it when the talk ends.
                sleepAtTime = Time.time + sleepDelay;
            }
        }

        if (isTalking)
            return;

        // Runs every frame while nearby and not awake; repeats are harmless because PlayAwakeState
        // only records the request while sleeping or leaving sleep.
        if (isPlayerNearby)
        {
            if (currentState != BrodachState.Awake)
                PlayAwake();
        }
        else if (currentState == BrodachState.Awake && Time.time >= sleepAtTime)
        {
            PlayEnteringSleep();
        }
    }

    public void SetTalking(bool value)
    {
        if (isTalking == value)
            return;

        isTalking = value;

        if (isTalking)
        {
            PlayAwakeState(BrodachState.Talking, TalkAnimation);
        }
        else
        {
            // Clears any pending sleep, then rearms it if the player left during the conversation.
            PlayAwake();

            if (!isPlayerNearby)
                sleepAtTime = Time.time + sleepDelay;
        }
    }

    private void PlayAwake()
    {
        sleepAtTime = float.PositiveInfinity;
        PlayAwakeState(BrodachState.Awake, AwakeAnimation);
    }

    private void PlayAwakeState(BrodachState state, string animationName)
    {
        // A wake during the sleep loop is queued; the exit animation starts on the loop's next
        // Complete.
        if (currentState == BrodachState.Sleeping && currentEntry != null)
        {
            stateAfterLeavingSleep = state;
            leaveSleepRequested = true;
            return;
        }

        // The running exit animation continues; only its destination changes.
        if (currentState == BrodachState.LeavingSleep)
        {
            stateAfterLeavingSleep = state;
            return;
        }

        // From EnteringSleep or SleepVariation the loop is set at once and mixes over the
        // one-shot.
        PlayState(state, animationName, true);
    }

    private void PlayEnteringSleep()
    {
        PlayState(BrodachState.EnteringSleep, EnterSleepAnimation, false);
    }

    private void PlaySleep()
    {
        PlayState(BrodachState.Sleeping, SleepAnimation, true);
        ScheduleSleepVariation();
    }

    private void PlaySleepVariation()
    {
        PlayState(BrodachState.SleepVariation, SleepVariationAnimation, false);
    }

    private void PlayState(BrodachState state, string animationName, bool loop)
    {
        // Keeps an already playing state from restarting every frame; the initial null entry lets
        // the first call through.
        if (currentState == state && currentEntry != null)
            return;

        var animation = skeletonAnimation.Skeleton.Data.FindAnimation(animationName);
        // A missing animation leaves both state and entry unchanged.
        if (animation == null)
        {
            Debug.LogWarning($"Spine animation '{animationName}' was not found.", this);
            return;
        }

        currentState = state;
        currentEntry = skeletonAnimation.AnimationState.SetAnimation(0, animation, loop);
        currentEntry.MixDuration = mixDuration;
    }

    private void ScheduleSleepVariation()
    {
        // With 12 and 25 the next variation is 12 to 25 seconds out; if max is below min, such as
        // 30 and 25, it is exactly 30.
        float maxDelay = Mathf.Max(minSleepVariationDelay, maxSleepVariationDelay);
        nextSleepVariationAt = Time.time + Random.Range(minSleepVariationDelay, maxDelay);
    }

    private bool IsPlayerNearby()
    {
        if (CharacterMain.I == null)
            return false;

        // Squared 2D distance, ignoring z: wakeDistance 2 means within 4 squared units.
        return ((Vector2)CharacterMain.I.transform.position - (Vector2)transform.position).sqrMagnitude
               <= wakeDistance * wakeDistance;
    }

    private void OnActorSpeakingChanged(Actor actor, bool speaking)
    {
        if (actor == Actor.Longbeard)
            SetTalking(speaking);
    }

    private void OnAnimationComplete(TrackEntry trackEntry)
    {
        // Completions of any entry other than the current one are ignored.
        if (!ReferenceEquals(trackEntry, currentEntry))
            return;

        switch (currentState)
        {
            case BrodachState.Sleeping:
                // The looping sleep raises Complete at each loop end, which is where queued wakes
                // and variations are checked.
                if (leaveSleepRequested)
                {
                    leaveSleepRequested = false;
                    PlayState(BrodachState.LeavingSleep, ExitSleepAnimation, false);
                }
                else if (Time.time >= nextSleepVariationAt)
                    PlaySleepVariation();
                break;
            // Both one-shots return to the sleep loop, which also schedules the next variation.
            case BrodachState.SleepVariation:
            case BrodachState.EnteringSleep:
                PlaySleep();
                break;
            case BrodachState.LeavingSleep:
                // Talking resumes only if the conversation is still going when the exit animation
                // ends.
                if (stateAfterLeavingSleep == BrodachState.Talking && isTalking)
                    PlayState(BrodachState.Talking, TalkAnimation, true);
                else
                    PlayState(BrodachState.Awake, AwakeAnimation, true);
                break;
        }
    }

    private void OnDisable()
    {
        DialogueService.ActorSpeakingChanged -= OnActorSpeakingChanged;

        // Also guards when Awake disabled the component before a skeleton was found.
        if (skeletonAnimation == null || skeletonAnimation.AnimationState == null)
            return;

        skeletonAnimation.AnimationState.Complete -= OnAnimationComplete;
    }
}
