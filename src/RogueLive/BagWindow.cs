/*
 * Drives the bag button. Four methods set its label for the bag, camp or shop states, and pointer
 * events turn a press and release into a click that Click returns once.
 */
using TMPro;
using UnityEngine;

namespace RogueLive
{
	public class BagWindow : MonoBehaviour 
	{
		[SerializeField] private TextMeshProUGUI buttonText;

        private bool pointerDown;
		private bool clicked;

        public bool operating
        {
            get
            {
                return pointerDown;
            }
        }

        public bool Click()
		{
			bool rtn = clicked;
			clicked = false;
			return rtn;
		}

		public void OpenBag()
		{
			buttonText.SetText("かばんをとじる");
		}

		public void CloseBag()
		{
			buttonText.SetText("かばんをひらく");
		}

		public void CampIn()
		{
			buttonText.SetText("出発する");
		}

		public void ShopIn()
		{
			buttonText.SetText("店を出る");
		}

        public void OnPointerExit()
        {
            pointerDown = false;
        }

        public void OnPointerDown()
		{
            pointerDown = true;
        }
        
        public void OnPointerUp()
		{
			// A press that left the button has had pointerDown cleared by OnPointerExit, so
			// releasing it elsewhere gives no click.
			if (pointerDown)
			{
				pointerDown = false;
				clicked = true;
			}
		}
	}
}
