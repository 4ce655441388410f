// Stand-in for the WeChat SDK's mini-game template: game.js.
import './weapp-adapter';
import '.$DOTNET_RUNTIME_FOLD/$GAME_NAME.wasm.framework.unityweb';
import { preloadWxCommonFont } from './unity-sdk/font/index';

preloadWxCommonFont();
