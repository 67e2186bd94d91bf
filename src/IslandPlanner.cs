/*
 * Builds and runs a top-down planning view of the whole island. Initialize creates a disabled
 * orthographic camera, a fixed set of grid lines and the first entrance overlay. Begin switches
 * control from the player's camera to this one only when the player is standing at the
 * construction point with nothing else in progress, and End hands control back. While active,
 * Update rebuilds the entrance labels and arrows whenever the layout revision or the game language
 * changes, and handles zoom and panning. Other code can call CellAtScreen and PointerOverUi to
 * turn clicks into island cells.
 */
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;

namespace Callaro.Prototype
{
    /// <summary>Whole-island top-down placement view with a planning grid and entrance markers.</summary>
    public sealed class IslandPlanner : MonoBehaviour
    {
        /// <summary>
        /// The session is set once in Initialize, which must run before Begin, Update or any other
        /// member that reads session, grid or View. The pointer event is cached together with the
        /// EventSystem it was built for.
        /// </summary>
        PrototypeSession session; GameObject grid; Material lineMaterial; EventSystem uiEvents; PointerEventData pointer;
        public Camera View { get; private set; }
        public bool Active => View != null && View.enabled;
        public void Initialize(PrototypeSession owner)
        {
            session=owner; var camera=new GameObject("ICR Top Down Camera"); camera.transform.SetParent(transform,false);
            View=camera.AddComponent<Camera>(); View.orthographic=true; View.orthographicSize=23; View.farClipPlane=160;
            View.clearFlags=CameraClearFlags.SolidColor; View.backgroundColor=new Color(.05f,.1f,.13f); View.depth=20; View.enabled=false;
            grid=new GameObject("Island Planning Grid"); grid.transform.SetParent(session.Island.transform,false);
            // The loaded material is copied into a new instance that this component owns and
            // destroys in OnDestroy. Every grid line shares that one instance.
            lineMaterial=new Material(Resources.Load<Material>("CallaroGrid"));
            // Here i runs over 18 values, from -8 to 9, and each value adds 2 lines, so the grid
            // always starts with 36 children. With v=i*4-2 the lines run from -34 to 34, which are
            // the edges of cells -8 to 8. They sit at height 13, below the markers at 13.2 and the
            // labels at 13.3.
            for(int i=-8;i<=9;i++){float v=i*IslandWorld.CellSize-2; Line(new Vector3(v,13,-34),new Vector3(v,13,34)); Line(new Vector3(-34,13,v),new Vector3(34,13,v));}
            RefreshEntrances(); grid.SetActive(false);
        }
        readonly System.Collections.Generic.HashSet<BuildingEntrance> marked = new System.Collections.Generic.HashSet<BuildingEntrance>();
        /// <summary>
        /// The overlay records the layout revision and language it was built for, so Update can
        /// tell when it is out of date.
        /// </summary>
        int overlayRevision=-1; string overlayLanguage;
        readonly System.Collections.Generic.List<RaycastResult> uiHits=new System.Collections.Generic.List<RaycastResult>();
        void RefreshEntrances()
        {
            overlayRevision=session.Construction.LayoutRevision; overlayLanguage=GameText.Language;
            // Children at index 36 and above are labels and arrows from an earlier build, and the
            // first 36 grid lines are kept. Destroy only takes effect at the end of the frame, so
            // each old object is also deactivated at once to stop it showing next to the new
            // overlay.
            for(int i=grid.transform.childCount-1;i>=36;i--)
            {
                var label=grid.transform.GetChild(i).gameObject; label.SetActive(false); Destroy(label);
            }
            marked.Clear();
            foreach(var entrance in session.Island.GetComponentsInChildren<BuildingEntrance>())
            {
                // Any entrance already handled in this pass is skipped.
                if(!marked.Add(entrance)) continue;
                // The text before the first '/' in the object's name is trimmed. If it names a
                // BlueprintKind, it is turned into a short localisation key.
                string text=entrance.name.Split('/')[0].Trim();
                if(System.Enum.TryParse(text,out BlueprintKind blueprint))
                    text=GameText.T(blueprint==BlueprintKind.Greenhouse?"Greenhouse":blueprint==BlueprintKind.AirProcessor?"Air":blueprint==BlueprintKind.WaterProcessor?"Water":blueprint==BlueprintKind.Storage?"Storage":blueprint.ToString());
                else if(text=="School" || text=="Clinic") text=GameText.T(text);
                var center=session.Island.transform.InverseTransformPoint(entrance.transform.position); center.y=13.3f;
                PrototypeGeometry.Label(grid.transform,text,center);
                // The new label is taken as the grid's last child. This depends on Label adding
                // its object at the end of the grid's children.
                var label=grid.transform.GetChild(grid.transform.childCount-1).GetComponent<TextMeshPro>();
                label.transform.localRotation=Quaternion.Euler(90,0,0); label.fontSize=8; label.enableAutoSizing=true; label.fontSizeMin=4; label.fontSizeMax=8;
                // Auto-sizing lets the font shrink from 8 to 4 so the text fits 0.6 narrower than
                // the entrance.
                label.rectTransform.sizeDelta=new Vector2(entrance.Width-.6f,1);
                // Every entrance gets an arrow on its front side (-1). Entrances with a rear
                // opening also get one on the back (+1).
                foreach(float side in entrance.RearOpening ? new[]{-1f,1f}:new[]{-1f})
                {
                    // The opening lies half the entrance depth along its local z axis, converted
                    // into island space.
                    var opening=session.Island.transform.InverseTransformPoint(entrance.transform.TransformPoint(new Vector3(0,0,side*entrance.Depth/2)));
                    var forward=session.Island.transform.InverseTransformDirection(entrance.transform.forward)*side; var right=session.Island.transform.InverseTransformDirection(entrance.transform.right);
                    // Each opening gets a 1.3-wide bar across it, a 1.8-long shaft through it, and
                    // two 0.5-long head strokes at the tip on the outward side.
                    opening.y=13.2f; Line(opening-right*.65f,opening+right*.65f); Line(opening-forward*.9f,opening+forward*.9f); Line(opening+forward*.9f,opening+forward*.4f+right*.35f); Line(opening+forward*.9f,opening+forward*.4f-right*.35f);
                }
            }
        }
        /// <summary>
        /// Returns true when any UI raycaster under the current EventSystem hits the screen
        /// position. With no EventSystem it returns false.
        /// </summary>
        public bool PointerOverUi(Vector2 position)
        {
            var current=EventSystem.current; if(current==null) return false;
            // The pointer data is rebuilt only when the current EventSystem changes, so normal
            // calls allocate nothing.
            if(uiEvents!=current) {uiEvents=current; pointer=new PointerEventData(current);}
            pointer.position=position; uiHits.Clear(); current.RaycastAll(pointer,uiHits); return uiHits.Count>0;
        }
        void Line(Vector3 a,Vector3 b)
        {
            var g=new GameObject("4 m tile"); g.transform.SetParent(grid.transform,false); var line=g.AddComponent<LineRenderer>(); line.useWorldSpace=false; line.sharedMaterial=lineMaterial;
            line.startWidth=line.endWidth=.035f; line.endColor=line.startColor=new Color(.35f,.85f,.85f,.36f); line.positionCount=2; line.SetPosition(0,a); line.SetPosition(1,b); line.shadowCastingMode=ShadowCastingMode.Off;
        }
        public bool Begin()
        {
            // Returns true at once if the view is already open. Otherwise it refuses when the
            // session is not ready, the frontend is open, player controls are off, an expedition
            // is away from the dock, or the player is more than 3.2 from the construction point.
            if(Active) return true; if(!session.IsReady || session.Frontend.IsOpen || !session.Player.ControlsEnabled || (session.Expedition!=null && session.Expedition.Phase!=ExpeditionPhase.Docked) || Vector3.Distance(session.Player.transform.position,session.Construction.IcrPosition)>3.2f) return false;
            // The camera sits 70 above the island and 8 along x, looking straight down.
            View.transform.position=session.Island.transform.position+new Vector3(8,70,0); View.transform.rotation=Quaternion.Euler(90,0,0);
            session.Player.ControlsEnabled=false; session.Player.View.enabled=false; session.Player.MenuOpen=false; View.enabled=true; grid.SetActive(true);
            session.Construction.Planning=true; session.Construction.Inspect(); Cursor.lockState=CursorLockMode.None; Cursor.visible=true; return true;
        }
        public void End()
        {
            if(!Active) return; View.enabled=false; grid.SetActive(false); session.Construction.Planning=false;
            // Setting InputResumeFrame to this frame makes IslandPlayer.Update ignore input for
            // the rest of the frame, so the key that closed the planner does not also move the
            // player.
            session.Player.InputResumeFrame=Time.frameCount;session.Player.MenuOpen=false; session.Player.ControlsEnabled=true; session.Player.View.enabled=true; Cursor.lockState=CursorLockMode.Locked; Cursor.visible=false;
        }
        public bool CellAtScreen(Vector2 point,out Vector2Int cell)
        {
            // Rays are cast against a horizontal plane through the island's origin. A ray that is
            // parallel to the plane or points away from it returns false and the default cell.
            cell=default; Ray ray=View.ScreenPointToRay(point); if(!new Plane(Vector3.up,session.Island.transform.position).Raycast(ray,out float distance)) return false;
            cell=session.Island.CellAt(ray.GetPoint(distance)); return true;
        }
        void Update()
        {
            if(!Active) return;
            // A change in the construction layout or in GameText.Language rebuilds the whole
            // entrance overlay.
            if(overlayRevision!=session.Construction.LayoutRevision || overlayLanguage!=GameText.Language) RefreshEntrances();
            if(!PointerOverUi(Input.mousePosition))
            {
                // Zoom changes only when the pointer is not over UI. For example, one scroll step
                // up from a size of 23 gives 21, and the size stays between 8 and 48.
                View.orthographicSize=Mathf.Clamp(View.orthographicSize-Input.mouseScrollDelta.y*2,8,48);
                // Middle-button drag pans by size*0.04 per mouse axis unit, which is 0.92 at the
                // default size of 23, so panning feels the same at any zoom.
                if(Input.GetMouseButton(2)) View.transform.position+=new Vector3(-Input.GetAxis("Mouse X"),0,-Input.GetAxis("Mouse Y"))*View.orthographicSize*.04f;
            }
            // Keyboard panning moves 15 units per real second. It uses unscaled time, so it still
            // works when the game's time scale is zero.
            View.transform.position+=new Vector3(Input.GetAxisRaw("Horizontal"),0,Input.GetAxisRaw("Vertical"))*(Time.unscaledDeltaTime*15);
            // No mouse-look camera is active while the whole-island view is, so the cursor stays free.
            Cursor.lockState=CursorLockMode.None; Cursor.visible=true;
        }
        /// <summary>
        /// Only the material instance created in Initialize is destroyed here.
        /// </summary>
        void OnDestroy() { if(lineMaterial!=null) Destroy(lineMaterial); }
    }
}
