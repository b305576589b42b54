/*
 * Puts a camera button on each of six game info panels (citizen vehicle, city service vehicle,
 * public transport vehicle, citizen, tourist and animal) and hands the selected instance to the
 * mod when one is clicked. The constructor caches the mod instance and the UIView, then builds
 * every button through CreateCameraButton. Each click handler clears isOnWalkThrough, reads the
 * panel's non-public m_InstanceID through ReadPrivate and calls SetMode with mode 2, 3 or 4 and a
 * vehicle, citizen or citizen-instance id. RemoveUi destroys the six buttons, so it relies on the
 * constructor having created all of them.
 */
using ColossalFramework.UI;
using UnityEngine;

namespace CityDrive.Ui {
    using System.Reflection;

    public class UiButton : MonoBehaviour {
        CityDrive mainInstance;
        CitizenVehicleWorldInfoPanel citizenVehicleInfoPanel;
        UIButton citizenVehicleCameraButton;
        CityServiceVehicleWorldInfoPanel cityServiceVehicleInfoPanel;
        UIButton cityServiceVehicleCameraButton;
        PublicTransportVehicleWorldInfoPanel publicTransportVehicleInfoPanel;
        UIButton publicTransportCameraButton;
        CitizenWorldInfoPanel citizenInfoPanel;
        UIButton citizenCameraButton;
        TouristWorldInfoPanel touristInfoPanel;
        UIButton touristCameraButton;
        AnimalWorldInfoPanel animalInfoPanel;
        UIButton animalCameraButton;
        /// <summary>
        /// Used for both width and height, so each button is a 38 by 38 square.
        /// </summary>
        int cameraButtonSize = 38;
        UIView uiView;

        /// <summary>
        /// uiView must be assigned before SetCameraButtons runs, because CreateCameraButton adds
        /// every button through it. mainInstance is read once here, so the handlers keep using the
        /// CityDrive.thisInstance value from construction time.
        /// </summary>
        public UiButton() {
            mainInstance = CityDrive.thisInstance;
            uiView = FindObjectOfType<UIView>();
            SetCameraButtons();
        }

        private void SetCameraButtons() {
            citizenVehicleInfoPanel = GameObject.Find("(Library) CitizenVehicleWorldInfoPanel").GetComponent<CitizenVehicleWorldInfoPanel>();
            // The Happiness sprite is moved to y 86 so it sits below the camera button placed at y
            // 45. The button is 38 tall and ends at y 83, which leaves a 3 pixel gap.
            citizenVehicleInfoPanel.Find<UISprite>("Happiness").AlignTo(citizenVehicleInfoPanel.component, UIAlignAnchor.TopRight);
            citizenVehicleInfoPanel.Find<UISprite>("Happiness").relativePosition = new Vector3(citizenVehicleInfoPanel.component.width - 48, 86);
            citizenVehicleCameraButton = CreateCameraButton(citizenVehicleInfoPanel.component, "InfoIconTrafficCongestion", new Vector3(citizenVehicleInfoPanel.component.width - 48, 45), (component, param) => {
                mainInstance.isOnWalkThrough = false;
                // The id is read at click time, so it follows whichever vehicle the panel shows
                // when the button is pressed.
                var vi = ReadPrivate<CitizenVehicleWorldInfoPanel, InstanceID>(citizenVehicleInfoPanel, "m_InstanceID");
                mainInstance.SetMode(2, vi.Vehicle);
            });

            cityServiceVehicleInfoPanel = GameObject.Find("(Library) CityServiceVehicleWorldInfoPanel").GetComponent<CityServiceVehicleWorldInfoPanel>();
            cityServiceVehicleCameraButton = CreateCameraButton(cityServiceVehicleInfoPanel.component, "InfoIconTrafficCongestion", new Vector3(cityServiceVehicleInfoPanel.component.width - 48, 45), (component, param) => {
                mainInstance.isOnWalkThrough = false;
                var vi = ReadPrivate<CityServiceVehicleWorldInfoPanel, InstanceID>(cityServiceVehicleInfoPanel, "m_InstanceID");
                mainInstance.SetMode(2, vi.Vehicle);
            });

            publicTransportVehicleInfoPanel = GameObject.Find("(Library) PublicTransportVehicleWorldInfoPanel").GetComponent<PublicTransportVehicleWorldInfoPanel>();
            publicTransportCameraButton = CreateCameraButton(publicTransportVehicleInfoPanel.component, "InfoIconTrafficCongestion", new Vector3(publicTransportVehicleInfoPanel.component.width - 48, 45), (component, param) => {
                mainInstance.isOnWalkThrough = false;
                var vi = ReadPrivate<PublicTransportVehicleWorldInfoPanel, InstanceID>(publicTransportVehicleInfoPanel, "m_InstanceID");
                mainInstance.SetMode(2, vi.Vehicle);
            });

            citizenInfoPanel = GameObject.Find("(Library) CitizenWorldInfoPanel").GetComponent<CitizenWorldInfoPanel>();
            // Unlike the citizen vehicle panel, this panel only gets the new relativePosition for
            // its Happiness sprite, with no AlignTo call first.
            citizenInfoPanel.Find<UISprite>("Happiness").relativePosition = new Vector3(citizenInfoPanel.component.width - 48, 86);
            citizenCameraButton = CreateCameraButton(citizenInfoPanel.component, "InfoIconPopulation", new Vector3(citizenInfoPanel.component.width - 48, 45), (component, param) => {
                mainInstance.isOnWalkThrough = false;
                var vi = ReadPrivate<CitizenWorldInfoPanel, InstanceID>(citizenInfoPanel, "m_InstanceID");
                // Citizen and tourist panels both pass the Citizen part of the InstanceID with
                // mode 3.
                mainInstance.SetMode(3, vi.Citizen);
            });

            touristInfoPanel = GameObject.Find("(Library) TouristWorldInfoPanel").GetComponent<TouristWorldInfoPanel>();
            touristInfoPanel.Find<UISprite>("Happiness").relativePosition = new Vector3(touristInfoPanel.component.width - 48, 86);
            touristCameraButton = CreateCameraButton(touristInfoPanel.component, "InfoIconPopulation", new Vector3(touristInfoPanel.component.width - 48, 45), (component, param) => {
                mainInstance.isOnWalkThrough = false;
                var vi = ReadPrivate<TouristWorldInfoPanel, InstanceID>(touristInfoPanel, "m_InstanceID");
                mainInstance.SetMode(3, vi.Citizen);
            });

            animalInfoPanel = GameObject.Find("(Library) AnimalWorldInfoPanel").GetComponent<AnimalWorldInfoPanel>();
            animalCameraButton = CreateCameraButton(animalInfoPanel.component, "IconAnimal", new Vector3(animalInfoPanel.component.width - 48, 45), (component, param) => {
                mainInstance.isOnWalkThrough = false;
                var vi = ReadPrivate<AnimalWorldInfoPanel, InstanceID>(animalInfoPanel, "m_InstanceID");
                // The animal panel passes the CitizenInstance id rather than Citizen, with mode 4.
                mainInstance.SetMode(4, vi.CitizenInstance);
            });
        }

        /// <summary>
        /// Looks up a non-public static or instance field on T by exact name and returns its value
        /// from o. If no field matches, field stays null and the final line throws. The cast
        /// unboxes the value, so Q must be the field's exact value type, here InstanceID.
        /// </summary>
        private Q ReadPrivate<T, Q>(T o, string fieldName) {
            // Despite the variable's name, the flags select non-public fields only.
            FieldInfo[] publicFields = typeof(T).GetFields(BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
            FieldInfo field = null;
            foreach (FieldInfo f in publicFields) {
                if (f.Name == fieldName) {
                    field = f;
                    break;
                }
            }
            return (Q)field.GetValue(o);
        }

        /// <summary>
        /// The button is added to the UIView root rather than as a child of the panel. AlignTo sets
        /// its position against the panel's top right, and the offset is then added to that aligned
        /// position. Callers pass x as panel width minus 48 and y as 45.
        /// </summary>
        private UIButton CreateCameraButton(UIComponent parentComponent, string sprite, Vector3 buttonOffset, MouseEventHandler handler) {
            var b = uiView.AddUIComponent(typeof(UIButton)) as UIButton;
            b.name = "ModTools Button";
            b.width = cameraButtonSize;
            b.height = cameraButtonSize;
            b.scaleFactor = 1;
            b.pressedBgSprite = "OptionBasePressed";
            b.normalBgSprite = "OptionBase";
            b.hoveredBgSprite = "OptionBaseHovered";
            b.disabledBgSprite = "OptionBaseDisabled";
            b.normalFgSprite = sprite;
            b.textColor = new Color32(255, 255, 255, 255);
            b.disabledTextColor = new Color32(7, 7, 7, 255);
            b.hoveredTextColor = new Color32(255, 255, 255, 255);
            b.focusedTextColor = new Color32(255, 255, 255, 255);
            b.pressedTextColor = new Color32(30, 30, 44, 255);
            // The caller's handler is the only click behavior the button gets.
            b.eventClick += handler;
            b.AlignTo(parentComponent, UIAlignAnchor.TopRight);
            b.relativePosition = b.relativePosition + buttonOffset;
            return b;
        }

        /// <summary>
        /// Each field is dereferenced here, so this must run only after the constructor has built
        /// all six buttons.
        /// </summary>
        public void RemoveUi() {
            Destroy(citizenVehicleCameraButton.gameObject);
            Destroy(cityServiceVehicleCameraButton.gameObject);
            Destroy(publicTransportCameraButton.gameObject);
            Destroy(citizenCameraButton.gameObject);
            Destroy(touristCameraButton.gameObject);
            Destroy(animalCameraButton.gameObject);
        }
    }
}
