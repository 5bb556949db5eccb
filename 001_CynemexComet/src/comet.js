/*
 * The browser end of CometControl: the Comet constructor that the control's script calls. It
 * writes an element with the id swf_name where the script runs and embeds the comet Flash movie
 * there, which holds the socket to the comet port.
 */
function Comet(config)
{
    document.write('<div id="' + config.swf_name + '"></div>');
    var flashvars = {
        host: config.host,
        port: config.port,
        comet_authentication_string: config.comet_authentication_string,
        channel: config.channel,
        auto_connect: config.auto_connect,
        debug: config.debug
    };
    if (config.debug && window.console)
        console.log("Comet: embedding " + config.swf_address + " for channel " + config.channel);
    swfobject.embedSWF(config.swf_address, config.swf_name, "1", "1", "9.0.0", config.ei_swf_address, flashvars);
}
