/*
 * Holds scene references to a button, its image and related images for an event report.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Aoiti.UI
{
    public class EventReportController : MonoBehaviour
    {
        public Button button;
        public List<Image> images;
        public Image buttonImage;
        public RectTransform baseTransform;
    }
}
