// Placeholder: this code holds no front-end app; a front-end build replaces dist/.
