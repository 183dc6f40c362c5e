/*
 * Builds a configuration definition, links the SOLNOTECDynalite client with the applied settings,
 * and turns the lights the client reports into paired devices with area, channel and type items.
 * The constructor creates the definition and wires the client's callbacks. ApplyConfigurationItems
 * calls linkClient once an accepted step applies without errors. The client's onAdd callback leads
 * to addPaired, whose paired light calls establishPaired to add its items and pairedHasApplied to
 * push them to the light. The isDisposing flag and linkLock keep linking and pairing from running
 * during teardown.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.Device.Dynalite;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Dynalite.Platform
{
    /// <summary>
    /// Driver platform whose IO definition and configuration controller are created once in the
    /// constructor and read by every later step.
    /// </summary>
    public class Platform : CPLLCSDKPlatform
    {
        /* Creation ********************************************************** */

        private volatile bool                    isDisposing;
        /// <summary>
        /// Serializes linkClient so two overlapping applies cannot relink the client at the same
        /// time, and makes the dispose check and the link one unit.
        /// </summary>
        private readonly object                  linkLock = new object();
        /// <summary>
        /// Owned by this platform and disposed in Dispose after the base has been disposed.
        /// </summary>
        private readonly SOLNOTECDynalite client = new SOLNOTECDynalite();

        /// <summary>
        /// The base receives the static device, which is already set because static initializers
        /// run before any instance constructor.
        /// </summary>
        public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources) :
            base(args, resources,device, StringTranslation.jm(-156979562), StringTranslation.jm(-156979537))
        {
            // Failures here are reported through onException instead of thrown, so a platform can
            // exist with only part of its setup done.
            try
            {
                // Runs first because it creates the IO object that linkClient and
                // ApplyConfigurationItems later read.
                initDefinition();
                initClient();
            }
            catch (Exception ex)
            {
                this.onException(StringTranslation.jm(-156979536), ex);
            }
        }

        /// <summary>
        /// Shared by all instances; its URL is added as an item on the first step in
        /// initDefinition.
        /// </summary>
        private static SOLNOTECBaseDevice device = new SOLNOTECBaseDevice()
        {
            Name = StringTranslation.jm(-156979491),
            URL  = StringTranslation.jm(-156979474)
        };

        /* Teardown ********************************************************** */

        public override void Dispose()
        {
            this.onConsole?.Invoke(StringTranslation.jm(-156979685));
            // Set before either object is disposed, so linkClient and addPaired started during
            // teardown return early instead of using a disposed client.
            this.isDisposing = true;
            base.Dispose();
            this.client.Dispose();
        }

        /* Console *********************************************************** */

        protected override void handleDebug()
        {
            this.onConsole?.Invoke(StringTranslation.jm(-156979652));

            /* Initialize Base ************************ */
            base.handleDebug();

            /* Client ********************************* */
            this.client.setConsole(this.onConsole);
            // Hands the client the current console and testing flag, the same way initClient does
            // at construction.
            this.client.setTesting(this.isTesting());
        }

        /* Definition ******************************************************** */

        private void initDefinition()
        {
            this.onConsole?.Invoke(StringTranslation.jm(-156979623));

            /* Common ************************ */
            this.setIO(new CPLLCIO(this.getArgs(),this.getResources()));

            /* Steps ********************************* */
            if (this.isTesting())
            {
                // Console output from the IO is connected only in testing mode, while exceptions
                // are routed in every mode.
                this.getIO().onConsole = this.toConsole;
            }
            this.getIO().onException = this.onException;
            // Passes an empty address and the client's default port to establishIP.
            this.getIO().establishIP(string.Empty, SOLNOTECDynalite.defaultPort);

            this.getIO().addStep(StringTranslation.jm(-157013716));
            this.getIO().addLM(device.URL);

            // Its key is the one linkClient reads back as the lights count passed to client.Link.
            this.getIO().addNumber(StringTranslation.jm(-156979826), StringTranslation.jm(-156979823), StringTranslation.jm(-156979798),1, 1, 255, true, false);

            /* Finish ******************************** */
            CPLLCIO.fillIn(this.getIO().Args.Definition.Items);
            // Apply actions from the controller come back into ApplyConfigurationItems, and the IO
            // is given the same controller instance.
            this.ConfigurationController = new DelegateDataDrivenConfigurationController
            (
                this.getIO().Args,
                this.ApplyConfigurationItems,
                null,
                null
            );
            this.getIO().ConfigurationController = this.ConfigurationController;
        }

        /* Client************************************************************ */

        private void initClient()
        {
            this.onConsole?.Invoke(StringTranslation.jm(-156979909));

            // onAdd is routed to addPaired, so every device the client reports goes through the
            // pairing checks there.
            this.client.onException   = this.onException;
            this.client.onError       = this.onError;
            this.client.onInvalidIP   = this.onInvalidIP;
            this.client.onAdd         = this.addPaired;
            this.client.onUpdate      = this.onUpdate;
            this.client.onEnd         = this.onEnd;
  
            this.client.setConsole(this.onConsole);
            this.client.setTesting(this.isTesting());
        }

        /* Define ************************************************************ */

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            this.onConsole?.Invoke(string.Format(StringTranslation.jm(-156979871), StringTranslation.jm(-156979562), action, stepId));
            try
            {
                // This step returns null before the base apply runs, so it reports no errors and
                // never triggers a link.
                if (stepId == StringTranslation.jm(-157007756))
                {
                    return null;
                }

                // The base apply runs first so that getErrors reflects this step before the link
                // decision.
                base.ApplyConfigurationItems(action, stepId, values);

                // && binds tighter than ||, so a standard apply links on any step, while a custom
                // apply links only for the two listed steps; both also need zero errors. A custom
                // apply on some other step does not link.
                if 
                (
                    (action == DataDrivenConfigurationController.ApplyConfigurationAction.StandardApplyAndValidate ||
                    action == DataDrivenConfigurationController.ApplyConfigurationAction.CustomApplyAndValidate && 
                        (stepId == StringTranslation.jm(-156999778) || stepId == StringTranslation.jm(-157013716))) && 
                    this.getErrors().Count == 0
                )
                {
                    this.linkClient();
                }
            }
            catch (Exception ex)
            {
                this.onException(StringTranslation.jm(-156980077), ex);
            }

            // Reached after an exception as well, so the caller always receives the collected
            // result.
            return handleApplyConfigurationItemsReturn();
        }

        /* Link ************************************************************** */

        private void linkClient()
        {
            this.onConsole?.Invoke(StringTranslation.jm(-156980028));
            try
            {
                lock (this.linkLock)
                {
                    if (this.isDisposing)
                    {
                        return;
                    }
                
                    // A missing address becomes an empty string before trimming; the port and
                    // lights values are cast from long to int.
                    string ipAddress   = (this.getIO().getString(StringTranslation.jm(-156999772)) ?? string.Empty).Trim();
                    int    ipPort      = (int)this.getIO().getLong(StringTranslation.jm(-156999689));
                    int    lights      = (int)this.getIO().getLong(StringTranslation.jm(-156979826));

                    //Link
                    this.linkDone();
           
                    bool joined = this.client.Link(ipAddress, ipPort, lights, this.isTesting());
                    this.onConsole?.Invoke(string.Format(StringTranslation.jm(-156979985), StringTranslation.jm(-156979562), ipAddress, ipPort, lights, joined));

                    //Steps
                    if (!joined && this.getErrors().Count == 0)
                    {
                        // Runs only when Link fails and nothing else has been reported. The
                        // message shows the default port when the port is not above zero, so a
                        // port of 0 displays SOLNOTECDynalite.defaultPort. checkLink is then
                        // handed to linkAgain.
                        this.noAnswer(StringTranslation.jm(-156999772), string.Format(StringTranslation.jm(-156980199), ipAddress, ipPort > 0 ? ipPort : SOLNOTECDynalite.defaultPort));
                        this.linkAgain(this.checkLink);
                    }
                }
            }
            catch (Exception ex)
            {
                this.onException(StringTranslation.jm(-156980028), ex);
            }
        }

        /// <summary>
        /// Callback given to linkAgain; it calls linkDone only once the client reports it is
        /// connected and does nothing otherwise.
        /// </summary>
        private void checkLink()
        {
            this.onConsole?.Invoke(string.Format(StringTranslation.jm(-156980112), StringTranslation.jm(-156979562), this.client.isConnected));
            if (this.client.isConnected)
            {
                this.linkDone();
            }
        }

        /* Paired ************************************************************ */

        private void addPaired(SOLNOTECBaseDevice paired)
        {
            this.onConsole?.Invoke(StringTranslation.jm(-156980344)+paired.ID+StringTranslation.jm(-156997022)+paired.Name);
            try
            {
                // Devices removed by filterPairedDevice, or arriving during teardown, are dropped
                // before any paired object is created.
                if (this.isDisposing || this.filterPairedDevice(paired))
                {
                    return;
                }
                // Only DynaliteLight instances are paired; other device types are ignored.
                if(!(paired is DynaliteLight light))
                {
                    return;
                }

                // establishPaired is handed in as the callback that adds the area, channel and
                // type items for this light.
                var pairedLight = new CPLLCSDKPairedLight(this, light, this.isTesting(), this.establishPaired)
                {
                    onApplied          = this.pairedHasApplied
                };
                // The device category is taken from the paired light's UxCategory.
                this.establishPairedDevice(pairedLight, paired, pairedLight.UxCategory);
            }
            catch (Exception ex)
            {
                this.onException(StringTranslation.jm(-156980298), ex);
            }
        }

        private void establishPaired(CPLLCSDKPairedLight paired)
        {
            this.onConsole?.Invoke(StringTranslation.jm(-156980267)+ paired.Light.ID);

            // Caps the default channel at channelMax, so a light numbered above it starts at
            // channelMax; there is no lower clamp here.
            int number = Math.Min(paired.Light.Number, SOLNOTECDynalite.channelMax);
            paired.io.addNumber(StringTranslation.jm(-156980240), StringTranslation.jm(-156980475), StringTranslation.jm(-156980470), 1, 1, SOLNOTECDynalite.areaMax, true, false);
            paired.io.addNumber(StringTranslation.jm(-156980396), StringTranslation.jm(-156980378), StringTranslation.jm(-156980376), number, 1, SOLNOTECDynalite.channelMax, true, false);
            // The type list offers DynaliteLight.types.
            paired.io.addList(StringTranslation.jm(-156980727), StringTranslation.jm(-156980710), StringTranslation.jm(-156980689), StringTranslation.jm(-156994204), DynaliteLight.types, true);
        }

        private void pairedHasApplied(CPLLCSDKPairedLight paired)
        {
            this.onConsole?.Invoke(StringTranslation.jm(-156980833)+ paired.Light.ID);

            try
            {
                // Lights that are not DynaliteLight are skipped, so nothing is applied to them.
                if (!(paired.Light is DynaliteLight light))
                {
                    return;
                }
                int area                = (int)paired.io.getLong(StringTranslation.jm(-156980240));
                int channel             = (int)paired.io.getLong(StringTranslation.jm(-156980396));
                string type             = paired.io.getString(StringTranslation.jm(-156980727));
                // An empty result is treated as success; any other text is an error message for
                // the user.
                string result           = light.setChannel(area, channel, type);
                this.onConsole?.Invoke(string.Format(StringTranslation.jm(-156980806), StringTranslation.jm(-156979562), light.ID, area, channel, type, result));
                if (result != string.Empty)
                {
                    // A message with the checked prefix is filed under the area item and any other
                    // message under the channel item, so it shows next to the matching field.
                    paired.eDict[result.StartsWith(StringTranslation.jm(-156980752)) ? StringTranslation.jm(-156980240) : StringTranslation.jm(-156980396)] = result;
                }

            }
            catch (Exception ex)
            {
                this.onException(StringTranslation.jm(-156980991), ex);
            }     
        }

        /* Invalid IP ******************************************************** */

        private void onInvalidIP()
        {
            // An invalid address is only logged here; it adds no configuration error.
            this.onConsole?.Invoke(StringTranslation.jm(-156980947));
        }
    }
}
