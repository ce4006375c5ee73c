/*
 * A Unity MonoBehaviour whose Awake, Start, Update and LateUpdate methods are all empty, so
 * attaching it changes no behaviour.
 */
namespace PANECustomLocalization.MonoBehaviours
{
    using UnityEngine;

    internal class PANECustomLocalizationComponent : MonoBehaviour
    {
        public void Awake()
        {
        }

        public void Start()
        {
        }

        public void Update()
        {
        }

        public void LateUpdate()
        {
        }
    }
}
