/*
 * Drives a first-person character with a CharacterController and a child camera at eye height.
 * Each frame Update reads mouse look, walking, sprinting and jumping, applies gravity, and sets
 * the Moving and IsSprinting flags. Other components pause it through ControlsEnabled, MenuOpen
 * and InputResumeFrame. Aim finds what the camera is pointing at, and Teleport moves the body
 * without fighting the controller.
 */
using Unity.Netcode;
using UnityEngine;

namespace Callaro.Prototype
{
    [RequireComponent(typeof(CharacterController))]
    public sealed class IslandPlayer : MonoBehaviour
    {
        [SerializeField] float walkSpeed=4; [SerializeField] float lookSpeed=2.2f;
        CharacterController controller; float pitch,verticalSpeed; Vector3 spawn;
        public Camera View { get; private set; }
        public bool ControlsEnabled { get; set; }=true;
        public float MovementMultiplier { get; set; }=1;
        public bool MenuOpen { get; set; }
        /// <summary>
        /// Values set through this property are kept between 0.3 and 5.
        /// </summary>
        public float LookSensitivity { get => lookSpeed; set => lookSpeed=Mathf.Clamp(value,.3f,5); }
        public void Face(float yaw) { transform.rotation=Quaternion.Euler(0,yaw,0); pitch=0; }
        readonly RaycastHit[] viewHits=new RaycastHit[32];
        public int InputResumeFrame { get; set; }=-1;

        public void Initialize(Vector3 start)
        {
            // A saved sensitivity in PlayerPrefs replaces the serialized lookSpeed. The default is
            // 2.2.
            spawn=start; lookSpeed=PlayerPrefs.GetFloat("Callaro.Sensitivity",2.2f);
            controller=GetComponent<CharacterController>(); controller.height=1.8f; controller.radius=.3f;
            controller.center=new Vector3(0,.9f,0); controller.stepOffset=.3f;
            var camera=new GameObject("Player Camera"); camera.transform.SetParent(transform,false); camera.transform.localPosition=new Vector3(0,1.62f,0);
            View=camera.AddComponent<Camera>(); View.depth=10; View.fieldOfView=72; View.farClipPlane=500; View.clearFlags=CameraClearFlags.SolidColor;
            View.backgroundColor=new Color(.34f,.51f,.6f); transform.position=start; gameObject.AddComponent<UnitFoley>();
        }
        public void RestoreView(float yaw, Quaternion rotation)
        {
            // Pitch is rebuilt from the camera's x angle, mapped into -180 to 180. For example,
            // 350° becomes -10, so the later ±80 clamp works.
            transform.rotation=Quaternion.Euler(0,yaw,0); View.transform.localRotation=rotation; pitch=Mathf.DeltaAngle(0,rotation.eulerAngles.x);
        }
        public bool Aim(float range,out RaycastHit closest)
        {
            closest=default; float distance=float.MaxValue;
            // Up to 32 hits are collected, trigger colliders are ignored, and the results come in
            // no particular order.
            int count=Physics.RaycastNonAlloc(View.transform.position,View.transform.forward,viewHits,range,~0,QueryTriggerInteraction.Ignore);
            // The nearest hit is chosen, skipping any collider that belongs to the player's own
            // hierarchy.
            for(int i=0;i<count;i++) if(!viewHits[i].transform.IsChildOf(transform) && viewHits[i].distance<distance){closest=viewHits[i];distance=closest.distance;}
            return distance<float.MaxValue;
        }
        public bool IsSprinting { get; private set; }
        public bool Moving { get; private set; }
        void Update()
        {
            // Both flags are cleared at the start of every frame, so they stay false whenever
            // input is skipped.
            IsSprinting=false; Moving=false; if(View==null) return;
            // Input is skipped up to and including InputResumeFrame, the frame in which
            // IslandPlanner.End handed control back.
            if(!ControlsEnabled || Time.frameCount<=InputResumeFrame) return;
            // Holding LeftAlt frees the cursor and stops both look and movement input for that
            // frame.
            bool live=!MenuOpen && ControlsEnabled && !Input.GetKey(KeyCode.LeftAlt);
            Cursor.lockState=live?CursorLockMode.Locked:CursorLockMode.None; Cursor.visible=!live;

            if(live)
            {
                transform.Rotate(0,Input.GetAxis("Mouse X")*lookSpeed,0);
                pitch=Mathf.Clamp(pitch-Input.GetAxis("Mouse Y")*lookSpeed,-80,80);
                View.transform.localRotation=Quaternion.Euler(pitch,0,0);
            }

            var input=live?new Vector2(Input.GetAxisRaw("Horizontal"),Input.GetAxisRaw("Vertical")):Vector2.zero;
            // Diagonal input is capped at length 1. For example, (1,1) becomes about (0.71,0.71),
            // so moving diagonally is not faster.
            input=Vector2.ClampMagnitude(input,1);
            var move=(transform.right*input.x+transform.forward*input.y)*walkSpeed*MovementMultiplier;
            // Sprinting multiplies speed by 1.5, so 4 becomes 6. It needs a real direction held,
            // not just stick noise.
            if(live && Input.GetKey(KeyCode.LeftShift) && input.sqrMagnitude>.01f) {move*=1.5f;IsSprinting=true;}
            // A small downward speed of -2 while grounded keeps the controller pressed onto slopes
            // and steps.
            if(controller.isGrounded && verticalSpeed<0) verticalSpeed=-2;
            // With a jump speed of 5.5 and gravity of 18, the peak is about 5.5²/36 ≈ 0.84 above
            // the ground.
            if(live && controller.isGrounded && Input.GetKeyDown(KeyCode.Space)) verticalSpeed=5.5f;
            verticalSpeed-=18*Time.deltaTime;
            controller.Move((move+Vector3.up*verticalSpeed)*Time.deltaTime);
            // Moving means grounded with a horizontal speed above √0.1, about 0.32 per second.
            Moving=controller.isGrounded && new Vector2(controller.velocity.x,controller.velocity.z).sqrMagnitude>.1f;
            if(!Moving) IsSprinting=false;
            // Falling below -10 returns the player to the spawn point passed to Initialize.
            if(transform.position.y<-10) Teleport(spawn);
        }
        /// <summary>
        /// The CharacterController is switched off while the transform is set, so it does not move
        /// the body back. SyncTransforms then brings physics up to date at once.
        /// </summary>
        public void Teleport(Vector3 position) { controller.enabled=false; transform.position=position; controller.enabled=true; verticalSpeed=0; Physics.SyncTransforms(); }
        /// <summary>
        /// Disabling the player always frees the cursor.
        /// </summary>
        void OnDisable() { Cursor.lockState=CursorLockMode.None; Cursor.visible=true; }
    }
}
