namespace ZalveLix.Classes
{
    /// <summary>
    /// Holds the module's application status, state and input trigger for display. Nothing shown
    /// here sets the fields, so the getters return their initial values.
    /// </summary>
    public class Debuger
    {
        /// <summary>
        /// Whether the module reports itself as deployed or retracted.
        /// </summary>
        public enum AppStatusEnum
        {
            APP_UNDETEREMINED,
            APP_DEPLOYED,
            APP_RETRACTED
        }
        /// <summary>
        /// Input that caused the last change of the module's state.
        /// </summary>
        public enum InputTriggersEnum
        {
            INIT,
            PARK_DOORCLOSED,
            VOLTAGE_OK,
            RAMP_OVERCURRENT,
            OVERCURRENT,
            KEYFOB_STOP,
            BPILLAR_STOP_CHRY,
            DASH_BPILLAR,
            BPILLAR_REV_CHRY,
            BPILLAR_REV,
            BPILLAR_TOG_CHRY,
            BPILLAR_TOG,
            REMOTE_CMD_REV,
            HALO_REV,
            OVERHEAD_REV,
            KEYFOB_DOOR_ONLY,
            HALO_DOOR_ONLY,
            KEYFOB_DOOR_ONLY_CHRY,
            DASH_BPILLAR_DOOR_ONLY_CHRY,
            DASH_BPILLAR_DOOR_ONLY,
            BPILLAR_DOOR_ONLY_CHRY,
            BPILLAR_DOOR_ONLY,
            OVERHEAD_DOOR_ONLY,
            OVERHEAD_DOOR_ONLY_CHRY,
            KEYFOB_DOORCLOSE,
            BPILLAR_DOORCLOSE_CHRY,
            BPILLAR_DOORCLOSE,
            HALO_DOORCLOSE,
            OVERHEAD_DOORCLOSE,
            KEYFOB_CHANGEDIR_DONOTHING,
            KEYFOB_CHANGEDIR,
            BPILAR_STOW_RT,
            BPILLAR_STOW,
            BPILLAR_FWD_NORMAL_RT,
            BPILLAR_XLR_STOW,
            BPILAR_FWD_CHLDSAFETY,
            BPILLAR_TOGGLE_CHRY,
            BPILLAR_TOGGLE_CHLDSAFETY,
            BPILLAR,
            HALO_DEPLOY,
            HALO_STOW,
            REMOTE_DEPLOY,
            REMOTE_STOW,
            OVERHEAD_DEPLOY,
            OVERHEAD_STOW,
            REMOTE_CMD_DOOR_ONLY
        }

        /// <summary>
        /// States of the module's internal state machine, as shown for debugging.
        /// </summary>
        public enum AppStatesEnum
        {
            APP_STATE_INIT,                            //Initial startup and power up safety check
            APP_STATE_MOTOR_HOME,                      //Wait until the step is fully up, down, or wherever state it was in when we powered down 
            APP_WAIT_FOR_INITIAL_INACTIVE_MOTORS,      //Wait for motors to go inactive before proceeding to next state
            APP_WAIT_FOR_VEHICLE_INIT,                 //Wait for unknown(?) period till voltage switch is ready
            APP_WAIT_FOR_SNOOZE_MODE,                  //After being awake, allow the voltage switch to go to OFF (low power) mode
            APP_LOOK_FOR_INPUT,                        //Wait for user to provide an input to change system state
            APP_START_PROCESS,                         //Designate that the step is moving and no direction change allowed
            APP_WAIT_FOR_PS_DOOR_TO_OPEN,              //Ramp: Wait for Power Sliding Door open feedback before moving...continue to press a FOB
            APP_DEPLOY_WAIT_CYCLE,                     //Wait for the module to cycle one full deployment cycle
            APP_WAIT_FOR_PS_DOOR_TO_CLOSE,             //Ramp: Wait for Power Sliding Door closed feedback before moving...continue to press a FOB
            APP_RETRACT_WAIT_CYCLE,                    //Wait for the module to cycle one full retraction cycle
            APP_WAIT_FOR_RAMP_TO_STOP,                 //Ramp: Stop Ramp ASAP and then stay stopped until further user input
            APP_WAIT_FOR_MOVEMENT,                     //Pause or idle - no system operations occuring, just sitting and waiting for direction/movement change
            APP_DISABLED,                              //System is disabled - no power or exceeded stow attempts tried, this state requires a user's physical intervention 
            APP_DISABLED_IDLE                          //System is disabled - no power or exceeded stow attempts tried, remain in this state until physical intervention
        }

        /// <summary>
        /// Starts as undetermined until a status is known.
        /// </summary>
        private AppStatusEnum mAppStatus = AppStatusEnum.APP_UNDETEREMINED;
        private AppStatesEnum mAppState;
        private InputTriggersEnum mInputTrigger;

        public Debuger()
        {
        }

        /// <summary>
        /// Has no body, so calling it has no effect.
        /// </summary>
        public void StartGetRuntimeInfo()
        {
        }

        /// <summary>
        /// Gets application/module status
        /// </summary>
        public AppStatusEnum AppStatus
        {
            get { return mAppStatus; }
        }
        /// <summary>
        /// Gets application/module state
        /// </summary>
        public AppStatesEnum AppState
        {
            get { return mAppState; }
        }
        /// <summary>
        /// Gets input trigger
        /// </summary>
        public InputTriggersEnum InputTrigger
        {
            get { return mInputTrigger; }
        }
    }
}
