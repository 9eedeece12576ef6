/*
 * Timeline marker carrying a tutorial step id. It sends a notification under one fixed id that
 * fires only once, and also fires when playback starts after the marker's time.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace RAID.Ralvelia
{
    public sealed class TutorialStepMarker : Marker, INotification, INotificationOptionProvider
    {
        [SerializeField] private TutorialStepId _step;

        public TutorialStepId Step => _step;

        public PropertyName id => new("RAID.Ralvelia.TutorialStep");

        public NotificationFlags flags => NotificationFlags.Retroactive | NotificationFlags.TriggerOnce;

        public void SetStep(TutorialStepId step) => _step = step;
    }
}
