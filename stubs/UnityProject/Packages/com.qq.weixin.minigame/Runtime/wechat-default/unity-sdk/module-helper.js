// Stand-in for the WeChat SDK's mini-game template: unity-sdk/module-helper.js.
import { MODULE_NAME } from './conf';

export default {
  send(method, str = '') {
    GameGlobal.Module.SendMessage(MODULE_NAME, method, str);
  },
};
